/*
 * Base for view models that report property changes to bindings. Subscribing and unsubscribing
 * swap the backing delegate with compare-exchange loops instead of a lock. SetProperty compares
 * the new value with the old one, stores it and calls RaisePropertyChanged. RaisePropertyChanged
 * reads the delegate field once into a local before invoking it. Derived setters pass their
 * backing field by reference and let CallerMemberName supply the property name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ChizroidM.Common
{
    /// <summary>
    /// アプリケーション エクスペリエンスのコンテキストで完全に機能する
    /// UI を表す強く型指定されたビュー モデルを実装します。
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        /// バインディングのターゲットに変更を通知するために、<see cref="INotifyPropertyChanged.PropertyChanged"/>
        /// のインスタンスを決定し、プロパティ メモリに格納します。
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;

        /// <summary>
        /// この BindableBase 内でプロパティの値が変更されたときに発生します。
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Reads the current delegate, builds the combined one, and writes it only if the field
            // still holds what was read. If another thread changed the field in between,
            // CompareExchange returns that newer value and the loop retries from it, so no
            // subscription is lost.
            add
            {
                PropertyChangedEventHandler originalHandler;
                PropertyChangedEventHandler handler = _propertyChanged;

                do
                {
                    originalHandler = handler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(originalHandler, value);
                    handler = Interlocked.CompareExchange(ref _propertyChanged, newHandler, originalHandler);
                }
                while (handler != originalHandler);
            }
            // Same retry loop as add. Delegate.Remove yields null once the last handler is gone,
            // leaving the field null, which RaisePropertyChanged checks for.
            remove
            {
                PropertyChangedEventHandler originalHandler;
                PropertyChangedEventHandler handler = _propertyChanged;

                do
                {
                    originalHandler = handler;
                    PropertyChangedEventHandler removedHandler = (PropertyChangedEventHandler)Delegate.Remove(originalHandler, value);
                    handler = Interlocked.CompareExchange(ref _propertyChanged, removedHandler, originalHandler);
                }
                while (handler != originalHandler);
            }
        }

        /// <summary>
        /// このオブジェクトで <see cref="PropertyChanged"/> イベントを発生させます。
        /// </summary>
        /// <param name="propertyName">
        /// 変更されたプロパティの名前。 
        /// この値は、MethodBase.GetCurrentMethod().Name などのようにオプションで指定できますが、
        /// C# 5.0 以降を使用している場合のみ CallerMemberName を使用することが推奨されます。
        /// </param>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying to a local means a concurrent remove that nulls the field cannot affect the
            // null check and call below.
            PropertyChangedEventHandler eventHandler = _propertyChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// 必要に応じてディスパッチ用の可変フィールドを設定し、 
        /// <see cref="PropertyChanged"/> イベントを発生させます。
        /// </summary>
        /// <typeparam name="T">プロパティの型パラメーターを定義します。</typeparam>
        /// <param name="storage">値を取得または設定する際、参照渡しで渡されるストレージ。</param>
        /// <param name="value">必要に応じて設定される値</param>
        /// <param name="propertyName">
        /// 変更されたプロパティの名前。 
        /// この値は、MethodBase.GetCurrentMethod().Name などのようにオプションで指定できますが、
        /// C# 5.0 以降を使用している場合のみ CallerMemberName を使用することが推奨されます。
        /// </param>
        /// <returns>値が変更された場合は true、既存の値が目的の値と一致した場合は false。</returns>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals treats two nulls as equal and calls the type's Equals otherwise.
            // Assigning the same value twice raises the event only once, and the second call
            // returns false.
            if (object.Equals(storage, value)) return false;

            // The value is stored before raising, so handlers that read the property see the new
            // value.
            storage = value;
            this.RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
