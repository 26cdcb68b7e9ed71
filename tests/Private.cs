/*
 * Invokes a non-public static method by name through reflection and rethrows its own exception,
 * stack trace kept, in place of TargetInvocationException.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ChizroidM.Tests
{
    /// <summary>
    /// Calls the app's private static steps, rethrowing what they throw.
    /// </summary>
    static class Private
    {
        public static T Call<T>(Type type, string name, params object[] args)
        {
            try
            {
                return (T)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // Never runs; it only lets the method end without a return value.
                throw;
            }
        }
    }
}
