using System;
using Windows.ApplicationModel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ChizroidM.Common
{
    /// <summary>
    /// Raises LoadState when its page is navigated to, and SaveState when the page is left or the
    /// application is suspended, so the page keeps its state through either.
    /// </summary>
    public class NavigationHelper
    {
        public event EventHandler<LoadStateEventArgs> LoadState;
        public event EventHandler<SaveStateEventArgs> SaveState;

        public NavigationHelper(Page page)
        {
            // The app's only page is never left, so suspension is where its state is saved.
            Application.Current.Suspending += (sender, e) => raiseSaveState();
        }

        public void OnNavigatedTo(NavigationEventArgs e)
        {
            EventHandler<LoadStateEventArgs> handler = LoadState;
            if (handler != null)
            {
                handler(this, new LoadStateEventArgs());
            }
        }

        public void OnNavigatedFrom(NavigationEventArgs e)
        {
            raiseSaveState();
        }

        private void raiseSaveState()
        {
            EventHandler<SaveStateEventArgs> handler = SaveState;
            if (handler != null)
            {
                handler(this, new SaveStateEventArgs());
            }
        }
    }

    public class LoadStateEventArgs : EventArgs
    {
    }

    public class SaveStateEventArgs : EventArgs
    {
    }
}
