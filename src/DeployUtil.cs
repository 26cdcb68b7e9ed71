/*
 * Shows the app's about and credit dialogs as modal message boxes with one close command, and
 * builds the version text shown in the about dialog from the installed package identity.
 */
using System;
using Windows.UI.Popups;

using Windows.Storage;

namespace ChizroidM
{
    class DeployUtil
    {
        /// <summary>
        /// Being async void, callers cannot await it; control returns to them while the dialog is
        /// still open.
        /// </summary>
        public static async void showAboutDialog()
        {
            var dialog = new MessageDialog(
                "バージョン " + GetAppVersion() + "\n\n" +
                "規約にもとづく出所の表記：\n" +
                "国土地理院標準地図．ズームレベル5,6,7,8は海上保安庁許可第222510号（水路業務法第25条に基づく類似刊行物）\n" +
                "標高機能は，国土地理院標高APIを利用",
                Windows.ApplicationModel.Package.Current.DisplayName);

            dialog.Commands.Add(new UICommand("閉じる"));

            await dialog.ShowAsync();
        }

        public static async void showCreditDialog()
        {
            var dialog = new MessageDialog(
                "本アプリでは，以下のライブラリを使用させていただいています．\n\n" +
                "・SharpKml\nhttps://sharpkml.codeplex.com/",
                "クレジット");

            dialog.Commands.Add(new UICommand("閉じる"));

            await dialog.ShowAsync();
        }

        public static string GetAppVersion()
        {
            var package_id = Windows.ApplicationModel.Package.Current.Id;
            var version = package_id.Version;

            return string.Format("{0}.{1}", version.Major, version.Minor);
        }

    }
}
