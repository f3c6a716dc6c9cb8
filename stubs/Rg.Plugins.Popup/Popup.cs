// Stand-in for Rg.Plugins.Popup (not served): a popup page and the popup stack, the members the app
// calls. The stand-in platform shows the stack on its screen through the Pushed and Popped events.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public bool CloseWhenBackgroundIsClicked
        {
            get { return (bool)GetValue(CloseWhenBackgroundIsClickedProperty); }
            set { SetValue(CloseWhenBackgroundIsClickedProperty, value); }
        }
    }
}

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }
        public bool IsAnimated { get; }
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    using Rg.Plugins.Popup.Events;

    public interface IPopupNavigation
    {
        event EventHandler<PopupNavigationEventArgs> Pushed;
        event EventHandler<PopupNavigationEventArgs> Popped;
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    using Rg.Plugins.Popup.Contracts;
    using Rg.Plugins.Popup.Events;

    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();
    }

    internal class PopupNavigationImpl : IPopupNavigation
    {
        private readonly List<PopupPage> _stack = new List<PopupPage>();

        public event EventHandler<PopupNavigationEventArgs> Pushed;
        public event EventHandler<PopupNavigationEventArgs> Popped;

        public IReadOnlyList<PopupPage> PopupStack => _stack.ToArray();

        /// <summary>
        /// In this stub the task is already complete when it is returned, with the page added and
        /// Pushed raised at once; the library's PushAsync completes only after the platform has
        /// shown the page.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            lock (_stack)
            {
                if (_stack.Contains(page))
                    throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
                _stack.Add(page);
            }
            page.Parent = Application.Current;
            Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            return Task.CompletedTask;
        }

        /// <summary>
        /// In this stub the pop also completes at once, without waiting for the platform to remove
        /// the page.
        /// </summary>
        public Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (_stack)
            {
                if (_stack.Count == 0)
                    throw new IndexOutOfRangeException("No Page in PopupStack");
                page = _stack[_stack.Count - 1];
                _stack.RemoveAt(_stack.Count - 1);
            }
            page.Parent = null;
            Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            return Task.CompletedTask;
        }
    }
}
