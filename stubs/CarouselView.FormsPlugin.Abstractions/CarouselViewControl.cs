// Stand-in for CarouselView.FormsPlugin (not served): the carousel control with the properties the
// app's XAML sets. A swipe (the stand-in platform's touch) moves Position and raises
// PositionSelected; removing items keeps Position inside the list, as the platform view does.
using System;
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public enum CarouselViewOrientation
    {
        Horizontal,
        Vertical
    }

    public class PositionSelectedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }

    /// <summary>
    /// Carries only a few of the plugin's bindable properties and draws nothing; the plugin's
    /// control has more, such as ShowArrows and IsSwipeEnabled.
    /// </summary>
    public class CarouselViewControl : View
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(CarouselViewOrientation), typeof(CarouselViewControl), CarouselViewOrientation.Horizontal);
        public static readonly BindableProperty InterPageSpacingProperty = BindableProperty.Create(nameof(InterPageSpacing), typeof(int), typeof(CarouselViewControl), 0);
        public static readonly BindableProperty ShowIndicatorsProperty = BindableProperty.Create(nameof(ShowIndicators), typeof(bool), typeof(CarouselViewControl), false);
        public static readonly BindableProperty CurrentPageIndicatorTintColorProperty = BindableProperty.Create(nameof(CurrentPageIndicatorTintColor), typeof(Color), typeof(CarouselViewControl), Color.Default);
        public static readonly BindableProperty IndicatorsTintColorProperty = BindableProperty.Create(nameof(IndicatorsTintColor), typeof(Color), typeof(CarouselViewControl), Color.Default);
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselViewControl), null);
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselViewControl), 0, BindingMode.TwoWay);
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl), null,
            propertyChanged: (bindable, oldValue, newValue) => ((CarouselViewControl)bindable).OnItemsSourceChanged(oldValue as IEnumerable, newValue as IEnumerable));

        public event EventHandler<PositionSelectedEventArgs> PositionSelected;

        public CarouselViewOrientation Orientation { get { return (CarouselViewOrientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
        public int InterPageSpacing { get { return (int)GetValue(InterPageSpacingProperty); } set { SetValue(InterPageSpacingProperty, value); } }
        public bool ShowIndicators { get { return (bool)GetValue(ShowIndicatorsProperty); } set { SetValue(ShowIndicatorsProperty, value); } }
        public Color CurrentPageIndicatorTintColor { get { return (Color)GetValue(CurrentPageIndicatorTintColorProperty); } set { SetValue(CurrentPageIndicatorTintColorProperty, value); } }
        public Color IndicatorsTintColor { get { return (Color)GetValue(IndicatorsTintColorProperty); } set { SetValue(IndicatorsTintColorProperty, value); } }
        public DataTemplate ItemTemplate { get { return (DataTemplate)GetValue(ItemTemplateProperty); } set { SetValue(ItemTemplateProperty, value); } }
        public int Position { get { return (int)GetValue(PositionProperty); } set { SetValue(PositionProperty, value); } }
        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }

        public int Count
        {
            get
            {
                int count = 0;
                if (ItemsSource != null)
                    foreach (var item in ItemsSource)
                        count++;
                return count;
            }
        }

        /// <summary>
        /// A finger swipe: moves by the given number of pages, within the list.
        /// </summary>
        public void Swipe(int pages)
        {
            // Stands in for a finger, where with the plugin the platform renderer moves Position
            // on a swipe; Position 2 of 3 items with pages 5 stays at 2, so no event is raised.
            int position = Math.Max(0, Math.Min(Count - 1, Position + pages));
            if (position != Position)
                SelectPosition(position);
        }

        private void SelectPosition(int position)
        {
            Position = position;
            PositionSelected?.Invoke(this, new PositionSelectedEventArgs { NewValue = position });
        }

        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= OnCollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int count = Count;
            if (count > 0 && Position >= count)
                SelectPosition(count - 1);
            else if (count > 0 && e.Action == NotifyCollectionChangedAction.Remove)
                SelectPosition(Position);
        }
    }
}
