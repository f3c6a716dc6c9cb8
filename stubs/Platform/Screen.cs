// Part of the stand-in for Xamarin.Forms' phone platform: what a renderer would do for the app's pages.
// It sends appearing and disappearing as pages are shown and hidden, enables shown pages, answers
// focus requests, shows alerts, action sheets, popups and toasts, describes the top page as text with
// numbered controls, and touches them: type, tap, toggle, swipe, back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CarouselView.FormsPlugin.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    public class Control
    {
        public int Number { get; set; }
        public string Kind { get; set; }
        public string Label { get; set; }
        public object Target { get; set; }
        public Action Act { get; set; }
        public override string ToString() => $"[{Number}] {Kind} {Label}";
    }

    public class Dialog
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string[] Buttons { get; set; }
        internal Action<string> Answer { get; set; }
        public override string ToString() => $"{Title}: {Message}";
    }

    public class Screen
    {
        private readonly UiLoop loop;
        private readonly List<Dialog> dialogs = new List<Dialog>();
        private readonly Dictionary<Type, Action<VisualElement>> renderers = new Dictionary<Type, Action<VisualElement>>();
        private readonly ConditionalWeakTable<Element, object> hooked = new ConditionalWeakTable<Element, object>();
        private readonly ConditionalWeakTable<CollectionView, Dictionary<object, View>> realized = new ConditionalWeakTable<CollectionView, Dictionary<object, View>>();
        private readonly List<string> newNotices = new List<string>();
        private VisualElement focused;
        private Application app;

        public Screen(UiLoop loop)
        {
            this.loop = loop;
        }

        /// <summary>Something the user should see at once appeared: an alert, a toast, the gallery.</summary>
        public event Action Changed;

        public List<string> Toasts { get; } = new List<string>();
        public IReadOnlyList<Dialog> Dialogs => dialogs;
        public Dialog Dialog => dialogs.FirstOrDefault();
        public List<Control> Controls { get; private set; } = new List<Control>();
        public string Closed { get; private set; }

        /// <summary>What the platform does for a kind of view when it first shows one (its renderer).</summary>
        public void RegisterRenderer<T>(Action<T> render) where T : VisualElement
        {
            renderers[typeof(T)] = element => render((T)element);
        }

        public void Show(Application application)
        {
            app = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => AddDialog(new Dialog
            {
                Title = args.Title,
                Message = args.Message,
                Buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToArray(),
                Answer = answer => args.SetResult(answer != null && answer == args.Accept),
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => AddDialog(new Dialog
            {
                Title = args.Title,
                Buttons = args.Buttons.Concat(new[] { args.Destruction, args.Cancel }).Where(b => b != null).ToArray(),
                Answer = answer => args.SetResult(answer ?? args.Cancel),
            }));
            app.ModalPushed += (s, e) => loop.Post(_ => { Disappear(Beneath(e.Modal)); Appear(e.Modal); }, null);
            app.ModalPopped += (s, e) => loop.Post(_ => { Disappear(e.Modal); Appear(TopPage()); }, null);
            PopupNavigation.Instance.Pushed += (s, e) => loop.Post(_ => Appear(e.Page), null);
            PopupNavigation.Instance.Popped += (s, e) => loop.Post(_ => Disappear(e.Page), null);
            loop.Post(_ => Appear(app.MainPage), null);
        }

        public void Toast(string text)
        {
            lock (Toasts)
                Toasts.Add(text);
            Notice("toast: " + text);
        }

        /// <summary>One line the platform shows over the app: a toast, the browser or the store opening.</summary>
        public void Notice(string line)
        {
            lock (Toasts)
                newNotices.Add(line);
            Changed?.Invoke();
        }

        public void GalleryOpened() => Changed?.Invoke();

        private void AddDialog(Dialog dialog)
        {
            dialogs.Add(dialog);
            Changed?.Invoke();
        }

        #region lifecycle
        private Page Beneath(Page modal)
        {
            var stack = app.MainPage.Navigation.ModalStack.ToList();
            int index = stack.IndexOf(modal);
            return index > 0 ? stack[index - 1] : app.MainPage;
        }

        /// <summary>The page on top: the last modal page, else the main page.</summary>
        public Page TopPage()
        {
            return app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;
        }

        private void Enable(Page page)
        {
            page.IsPlatformEnabled = true;
            Hook(page);
            if (page is NavigationPage navigation && navigation.CurrentPage != null)
                Enable(navigation.CurrentPage);
        }

        private void Appear(Page page)
        {
            if (page == null)
                return;
            Enable(page);
            page.SendAppearing();
            if (page is MasterDetailPage root)
            {
                Appear(root.Master);
                Appear(root.Detail);
            }
        }

        private void Disappear(Page page)
        {
            if (page == null)
                return;
            page.SendDisappearing();
            if (page is MasterDetailPage root)
            {
                Disappear(root.Master);
                Disappear(root.Detail);
            }
        }

        /// <summary>Takes on an element and all below it, once: focus requests, navigation, renderers.</summary>
        private void Hook(Element element)
        {
            if (hooked.TryGetValue(element, out _))
            {
                foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                    Hook(child);
                return;
            }
            hooked.Add(element, null);
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
                visual.FocusChangeRequested += (s, e) =>
                {
                    e.Result = true;
                    SetFocus(visual, e.Focus);
                };
                foreach (var renderer in renderers.Where(r => r.Key.IsInstanceOfType(visual)))
                    renderer.Value(visual);
            }
            if (element is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) => loop.Post(_ =>
                {
                    var stack = navigation.Navigation.NavigationStack;
                    Disappear(stack.Count > 1 ? stack[stack.Count - 2] : null);
                    Appear(e.Page);
                }, null);
                navigation.Popped += (s, e) => loop.Post(_ => { Disappear(e.Page); Appear(navigation.CurrentPage); }, null);
                navigation.PoppedToRoot += (s, e) => loop.Post(_ =>
                {
                    Disappear(((PoppedToRootEventArgs)e).PoppedPages.LastOrDefault());
                    Appear(navigation.CurrentPage);
                }, null);
            }
            element.DescendantAdded += (s, e) => Hook(e.Element);
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Hook(child);
        }

        private void SetFocus(VisualElement element, bool focus)
        {
            if (focus && focused != element)
                SetFocus(focused, false);
            if (element == null)
                return;
            focused = focus ? element : (focused == element ? null : focused);
            ((IElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, focus);
        }
        #endregion

        #region describe
        /// <summary>The page the user sees and can touch: a popup, a modal page, the menu or the detail's current page.</summary>
        public Page ShownPage()
        {
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (popup != null)
                return popup;
            var page = TopPage();
            if (page is MasterDetailPage root)
                page = root.IsPresented ? root.Master : root.Detail;
            if (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            return page;
        }

        /// <summary>The screen as text; each control the user can touch gets a number.</summary>
        public string Describe()
        {
            var text = new StringBuilder();
            Controls = new List<Control>();
            if (Closed != null)
                return "(" + Closed + ")\n";
            var page = ShownPage();
            Hook(page);
            text.AppendLine($"== {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : ": " + page.Title)} ==");
            if (page is PopupPage)
                text.AppendLine("  (popup over the page; it takes the touches)");
            if (page.Parent is NavigationPage)
                foreach (var item in page.ToolbarItems)
                    Add(text, "toolbar", ItemName(item), item, () => ((IMenuItemController)item).Activate());
            Walk(page, text);
            foreach (var dialog in dialogs.Take(1))
            {
                text.AppendLine($"  ** alert: {dialog.Title} | {dialog.Message}".Replace("\n", " "));
                text.AppendLine("     answer with: " + string.Join(" / ", dialog.Buttons.Select(b => "\"" + b + "\"")));
            }
            if (Gallery.IsOpen)
                text.AppendLine("  ** the gallery is open: pick a file (or pick nothing to cancel)");
            lock (Toasts)
            {
                foreach (var notice in newNotices)
                    text.AppendLine("  ~~ " + notice);
                newNotices.Clear();
            }
            return text.ToString();
        }

        private void Add(StringBuilder text, string kind, string label, object target, Action act, string state = "")
        {
            var control = new Control { Number = Controls.Count + 1, Kind = kind, Label = label, Target = target, Act = act };
            Controls.Add(control);
            text.AppendLine($"  [{control.Number}] {kind} \"{label}\"{state}");
        }

        private void Walk(Element element, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            bool touchable = !(element is VisualElement v && v.InputTransparent);
            var taps = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() ?? new List<TapGestureRecognizer>();
            switch (element)
            {
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text))
                        text.AppendLine("  " + label.Text.Replace("\n", " "));
                    break;
                case Entry entry:
                    Add(text, "entry", entry.Placeholder ?? entry.AutomationId ?? "text", entry, null,
                        $" = \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\"{(entry.IsFocused ? " (focused)" : "")}");
                    break;
                case Button button:
                    if (touchable)
                        Add(text, "button", ButtonName(button), button, () => button.SendClicked(), Enabled(button) ? "" : " (disabled)");
                    break;
                case Switch toggle:
                    Add(text, "switch", SiblingLabel(toggle) ?? "switch", toggle, () => toggle.IsToggled = !toggle.IsToggled, toggle.IsToggled ? " on" : " off");
                    break;
                case ListView list:
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        int index = i;
                        var cell = cells[i];
                        var row = new StringBuilder();
                        if (cell is ViewCell viewCell)
                            Texts(viewCell.View, row);
                        Add(text, "row", row.ToString().Trim(' ', '|'), cell, () => list.NotifyRowTapped(index, cell));
                    }
                    return;
                case CollectionView collection:
                    foreach (var view in Realize(collection))
                        Walk(view, text);
                    return;
                case CarouselViewControl carousel:
                    text.AppendLine($"  carousel: page {carousel.Position + 1} of {carousel.Count} (swipe left/right)");
                    return;
            }
            if (touchable && taps.Count > 0 && !(element is Button))
            {
                var name = new StringBuilder();
                Texts(element, name);
                string label = name.ToString().Trim(' ', '|');
                if (label.Length == 0)
                    label = ImageName(element) ?? element.GetType().Name;
                Add(text, "tap", label, element, () => taps.ForEach(t => t.SendTapped((View)element)));
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Walk(child, text);
        }

        private IEnumerable<View> Realize(CollectionView collection)
        {
            // Builds a view for every item at once and keeps it while the item stays in
            // ItemsSource, where the platform's CollectionView builds views only for the items in
            // view and recycles them.
            var views = realized.GetOrCreateValue(collection);
            var items = (collection.ItemsSource ?? new object[0]).Cast<object>().ToList();
            foreach (var gone in views.Keys.Except(items).ToList())
                views.Remove(gone);
            foreach (var item in items)
            {
                if (!views.TryGetValue(item, out var view))
                {
                    view = (View)collection.ItemTemplate.CreateContent();
                    view.BindingContext = item;
                    view.Parent = collection;
                    views[item] = view;
                }
                yield return view;
            }
        }

        private static void Texts(Element element, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is Label label && !string.IsNullOrEmpty(label.Text))
                text.Append(label.Text.Replace("\n", " ")).Append(" | ");
            foreach (var child in ((IElementController)element).LogicalChildren)
                Texts(child, text);
        }

        private static string ImageName(Element element)
        {
            var image = element as Image ?? ((IElementController)element).LogicalChildren.OfType<Image>().FirstOrDefault();
            var file = (image?.Source as FileImageSource)?.File;
            return file == null ? null : System.IO.Path.GetFileName(file);
        }

        private static string ItemName(ToolbarItem item)
        {
            return !string.IsNullOrEmpty(item.Text) ? item.Text : (item.IconImageSource as FileImageSource)?.File ?? item.ClassId;
        }

        private static bool Enabled(VisualElement element)
        {
            for (Element e = element; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsEnabled)
                    return false;
            return true;
        }

        /// <summary>A button's name: its text or image, else the label laid over it, else what it runs.</summary>
        private static string ButtonName(Button button)
        {
            if (!string.IsNullOrEmpty(button.Text))
                return button.Text;
            if (button.ImageSource is FileImageSource file)
                return file.File;
            Element cell = button.Parent is ContentView ? button.Parent : button;
            if (cell.Parent is Grid grid)
            {
                var over = grid.Children.FirstOrDefault(c => c != cell && c.InputTransparent && Grid.GetRow(c) == Grid.GetRow((BindableObject)cell));
                if (over != null)
                {
                    var name = new StringBuilder();
                    Texts(over, name);
                    if (name.Length > 0)
                        return name.ToString().Trim(' ', '|');
                }
            }
            var clicked = typeof(Button).GetField("Clicked", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(button) as Delegate;
            return clicked?.Method.Name ?? "button";
        }

        private static string SiblingLabel(View view)
        {
            if (view.Parent is Layout<View> layout)
            {
                var label = new StringBuilder();
                foreach (var sibling in layout.Children.Where(c => c != view))
                    Texts(sibling, label);
                if (label.Length > 0)
                    return label.ToString().Trim(' ', '|');
            }
            return null;
        }
        #endregion

        #region touch
        /// <summary>Finds a control of the last description by number or by its label.</summary>
        public Control Find(string target)
        {
            if (Controls.Count == 0)
                Describe();
            if (int.TryParse(target, out int number) && number >= 1 && number <= Controls.Count)
                return Controls[number - 1];
            return Controls.FirstOrDefault(c => string.Equals(c.Label, target, StringComparison.OrdinalIgnoreCase))
                ?? Controls.FirstOrDefault(c => c.Label.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new ArgumentException($"nothing on the screen is called \"{target}\"");
        }

        private void RequireNoDialog()
        {
            if (dialogs.Count > 0)
                throw new InvalidOperationException("an alert is open: answer it first");
        }

        public void Tap(string target)
        {
            RequireNoDialog();
            var control = Find(target);
            if (control.Target is VisualElement element && !Enabled(element))
                throw new InvalidOperationException($"\"{control.Label}\" is disabled");
            if (control.Act == null)
            {
                SetFocus(control.Target as VisualElement, true);
                return;
            }
            control.Act();
        }

        /// <summary>Types into an entry as a keyboard does, one character at a time.</summary>
        public void Type(string target, string text)
        {
            RequireNoDialog();
            var entry = Find(target).Target as Entry ?? throw new ArgumentException("that is not an entry");
            SetFocus(entry, true);
            foreach (char c in text)
            {
                if (entry.Keyboard == Keyboard.Numeric && !char.IsDigit(c))
                    continue;
                entry.Text = (entry.Text ?? "") + c;
            }
        }

        public void Clear(string target)
        {
            RequireNoDialog();
            var entry = Find(target).Target as Entry ?? throw new ArgumentException("that is not an entry");
            SetFocus(entry, true);
            entry.Text = "";
        }

        /// <summary>The keyboard's done key: the field loses focus, then reports completion.</summary>
        public void Enter(string target = null)
        {
            RequireNoDialog();
            var entry = (target == null ? focused : Find(target).Target) as Entry ?? throw new ArgumentException("no entry to complete");
            SetFocus(entry, false);
            entry.SendCompleted();
        }

        /// <summary>Leaves the field that has focus (the keyboard is put away).</summary>
        public void Leave()
        {
            SetFocus(focused, false);
        }

        public void Swipe(int pages)
        {
            RequireNoDialog();
            var carousel = Find(ShownCarousel()).Target as CarouselViewControl;
            carousel.Swipe(pages);
        }

        private string ShownCarousel()
        {
            var page = ShownPage();
            var carousel = Descendants(page).OfType<CarouselViewControl>().FirstOrDefault() ?? throw new InvalidOperationException("no carousel on the screen");
            Controls.Add(new Control { Number = Controls.Count + 1, Kind = "carousel", Label = "carousel", Target = carousel });
            return Controls.Count.ToString();
        }

        private static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var below in Descendants(child))
                    yield return below;
            }
        }

        /// <summary>Presses a button of the open alert or action sheet.</summary>
        public void Answer(string button)
        {
            var dialog = Dialog ?? throw new InvalidOperationException("no alert is open");
            var chosen = dialog.Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"the alert has no button \"{button}\"");
            dialogs.Remove(dialog);
            dialog.Answer(chosen);
        }

        /// <summary>
        /// The back key, once the activity let it through: an open alert is dismissed, the top popup or
        /// modal page may handle it or is closed, else the main page handles it or the app leaves.
        /// </summary>
        public void Back()
        {
            if (Dialog != null)
            {
                var dialog = Dialog;
                dialogs.Remove(dialog);
                dialog.Answer(null);
                return;
            }
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (popup != null)
            {
                if (!popup.SendBackButtonPressed())
                    PopupNavigation.Instance.PopAsync();
                return;
            }
            var top = TopPage();
            if (top is MasterDetailPage drawer && drawer.IsPresented)
            {
                drawer.IsPresented = false;
                return;
            }
            if (top.SendBackButtonPressed())
                return;
            if (app.MainPage.Navigation.ModalStack.Count > 0)
                app.MainPage.Navigation.PopModalAsync();
            else
            {
                Closed = "the app went to the background";
                Disappear(app.MainPage);
            }
        }
        #endregion
    }
}
