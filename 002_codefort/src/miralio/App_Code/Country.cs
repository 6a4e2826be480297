/*
 * Builds and manages one map marker for a group of servers. CreateCountry creates a radio-button
 * marker and an underline once, adds both to the shared RootGrid, and on every call places them in
 * a row-by-row grid of cells set by Offset. Refresh can filter the server list by purpose and then
 * either places the marker or hides it, and it rebuilds the tooltip. Mouse events change the
 * shadow depth, and checking the radio pushes the first server to the main window. RootGrid must
 * be set before CreateCountry runs, and Container must exist before BuildToolTip or ShowIndicator
 * runs.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ___codefort;


namespace miralio.App_Code
{
    public sealed partial class Country
    {
        /// <summary>
        /// One grid shared by every Country, so all markers and underlines go into the same panel.
        /// </summary>
        public static Grid RootGrid;
        /// <summary>
        /// Refresh replaces this list with a filtered one, so each filter also narrows the list
        /// used by later calls.
        /// </summary>
        public List<ServerEntry> Servers;
        public RadioUserControl Container;
        public ToolTip Tip;
        public Polyline Indicator;
        public string Label;
        /// <summary>
        /// Scales the marker and its cell, and also sets the tooltip offsets.
        /// </summary>
        public double Scale;
        public int ItemWidth;
        public int ItemHeight;
        public int Offset;
        /// <summary>
        /// The gap, in unscaled units, added to both item dimensions before scaling.
        /// </summary>
        public int Spacing;
        /// <summary>
        /// Set on each CreateCountry call; OptionChecked does nothing while it is null.
        /// </summary>
        private MainWindow mainWindow;

        //events
        private void BorderMouseEnter(object sender, MouseEventArgs e)
        {
            // A shallower shadow (0.5, against 3 on leave and on placement) marks the hovered
            // marker and its underline together.
            DropShadowEffect shadow = new DropShadowEffect();
            shadow.Color = Colors.White;
            shadow.ShadowDepth = 0.5;
            Container.Effect = shadow;
            Indicator.Effect = shadow;
        }

        private void BorderMouseLeave(object sender, MouseEventArgs e)
        {
            DropShadowEffect shadow = new DropShadowEffect();
            shadow.Color = Colors.White;
            shadow.ShadowDepth = 3;
            Container.Effect = shadow;
            Indicator.Effect = shadow;
        }

        //methods
        public void BuildToolTip()
        {
            SolidColorBrush background = new SolidColorBrush(Colors.DarkGreen);

            TextBlock nameOfToolTip = new TextBlock();

            // The text is filled only when exactly one server remains; otherwise the block stays
            // empty.
            if (Servers.Count == 1)
                nameOfToolTip.Text = Label;

            nameOfToolTip.TextWrapping = TextWrapping.WrapWithOverflow;
            nameOfToolTip.Height = 30;
            nameOfToolTip.FlowDirection = FlowDirection.LeftToRight;
            nameOfToolTip.Padding = new Thickness(12, 7, 10, 2);
            nameOfToolTip.VerticalAlignment = VerticalAlignment.Center;
            nameOfToolTip.FontWeight = FontWeights.Bold;
            nameOfToolTip.Margin = new Thickness(0, 15, 0, 3);
            nameOfToolTip.FontSize = 10;
            nameOfToolTip.TextAlignment = TextAlignment.Center;
            nameOfToolTip.Foreground = new SolidColorBrush(Colors.White);

            // The pack URI needs the assembly's short name to locate the image compiled into it.
            string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

            ImageSource toolTipImage = LoadImage(assemblyName, "Resources/Images/Green_tool_tip.png");

            ImageBrush toolTipBrush = new ImageBrush(toolTipImage);
            toolTipBrush.Stretch = Stretch.Fill;
            toolTipBrush.TileMode = TileMode.None;

            nameOfToolTip.Background = toolTipBrush;

            DockPanel infoPanel = new DockPanel();
            infoPanel.Background = background;
            infoPanel.Children.Add(nameOfToolTip);

            ToolTip toolTip = new ToolTip();
            toolTip.Padding = new Thickness(0);
            toolTip.HasDropShadow = false;

            toolTip.Background = background;
            toolTip.BorderBrush = background;
            toolTip.Foreground = background;

            toolTip.Placement = PlacementMode.Right;
            toolTip.HorizontalAlignment = HorizontalAlignment.Right;
            // At Scale 1 the vertical offset is -17 + 3 = -14 and the horizontal offset is -10; at
            // Scale 2 they are -8.5 + 6 = -2.5 and -5.
            toolTip.VerticalOffset = -17 / Scale + 3 * Scale;
            toolTip.HorizontalOffset = -10 / Scale;
            toolTip.FlowDirection = FlowDirection.RightToLeft;
            // With hit testing off, pointer input passes through the tooltip.
            toolTip.IsHitTestVisible = false;

            toolTip.Content = infoPanel;
            // Needs Container, so BuildToolTip must come after CreateCountry.
            Container.ToolTip = toolTip;
        }

        public ImageSource LoadImage(string assemblyName, string fileName)
        {
            Uri source = new Uri(string.Concat("pack://application:,,,/", assemblyName, ";component/", fileName), UriKind.RelativeOrAbsolute);
            ImageSource image = new BitmapImage(source);
            return image;
        }

        public void Refresh(int purposeId = 0)
        {
            // Zero means no filter: the marker is placed with its current servers, and the tooltip
            // is left as it was.
            if (purposeId == 0)
            {
                CreateCountry();
                return;
            }

            List<ServerEntry> newCollection = new List<ServerEntry>();

            // A server is kept once if any of its purposes matches; the break stops a second
            // matching purpose from adding it again.
            foreach (ServerEntry server in Servers)
                foreach (Purpose currentPurpose in server.Purposes)
                    if (currentPurpose.Id == purposeId)
                    {
                        newCollection.Add(server);
                        break;
                    }

            Servers = newCollection;

            // An empty result hides the marker, which needs Container to exist from an earlier
            // CreateCountry.
            if (Servers.Count != 0) CreateCountry();
            else ShowIndicator();

            BuildToolTip();
        }

        public void CreateCountry()
        {
            // Read on each call; it is null when the main window is not a MainWindow, which leaves
            // OptionChecked inactive.
            mainWindow = Application.Current.MainWindow as MainWindow;

            // The marker is built once and added to the map; later calls place and show it again.
            if (Container == null)
            {
                Container = new RadioUserControl();
                Container.HorizontalAlignment = HorizontalAlignment.Left;
                Container.VerticalAlignment = VerticalAlignment.Top;
                Container.Foreground = new SolidColorBrush(Colors.White);
                Container.MouseEnter += BorderMouseEnter;
                Container.MouseLeave += BorderMouseLeave;
                // One shared group name makes the markers' radio buttons exclusive, so checking
                // one clears the others.
                Container.RadioOption.GroupName = "CountryMarkers";
                Container.RadioOption.Checked += OptionChecked;

                Indicator = new Polyline();
                Indicator.Stroke = new SolidColorBrush(Colors.White);
                Indicator.StrokeThickness = 2;
                Indicator.HorizontalAlignment = HorizontalAlignment.Left;
                Indicator.VerticalAlignment = VerticalAlignment.Top;
                // The underline ignores pointer input, so hover and clicks reach the marker.
                Indicator.IsHitTestVisible = false;

                // Added first, so the marker draws above the underline.
                RootGrid.Children.Add(Indicator);
                RootGrid.Children.Add(Container);
            }

            Container.RadioOption.Content = Label;
            Container.Width = ItemWidth;
            Container.Height = ItemHeight;
            // LayoutTransform scales the laid-out size, so the marker takes ItemWidth×Scale by
            // ItemHeight×Scale, which matches the cell math below.
            Container.LayoutTransform = new ScaleTransform(Scale, Scale);

            // Markers fill the map row by row; Offset is the marker's place in that order.
            double cellWidth = (ItemWidth + Spacing) * Scale;
            double cellHeight = (ItemHeight + Spacing) * Scale;
            // Takes at least one column, so the modulo never divides by zero; before layout
            // ActualWidth is 0, which gives one column. For example, ItemWidth 100, ItemHeight 40,
            // Spacing 10, Scale 1 and a 340-wide grid give 110×50 cells and 3 columns, so Offset 4
            // sits at left 110, top 50.
            int columns = Math.Max(1, (int)(RootGrid.ActualWidth / cellWidth));
            double left = (Offset % columns) * cellWidth;
            double top = (Offset / columns) * cellHeight;
            Container.Margin = new Thickness(left, top, 0, 0);

            // The indicator underlines the marker.
            PointCollection points = new PointCollection();
            // The line runs along the marker's bottom edge; in the example above it goes from
            // (110, 90) to (210, 90).
            points.Add(new Point(left, top + ItemHeight * Scale));
            points.Add(new Point(left + ItemWidth * Scale, top + ItemHeight * Scale));
            Indicator.Points = points;

            // Each placement starts from the resting depth-3 shadow that mouse leave also uses.
            DropShadowEffect shadow = new DropShadowEffect();
            shadow.Color = Colors.White;
            shadow.ShadowDepth = 3;
            Container.Effect = shadow;
            Indicator.Effect = shadow;

            // Shown again here because ShowIndicator may have hidden both after an empty filter.
            Indicator.Visibility = Visibility.Visible;
            Container.Visibility = Visibility.Visible;
        }

        private void OptionChecked(object sender, RoutedEventArgs e)
        {
            // Choosing a country on the map selects its first listed server on the purpose page,
            // which selects the country on the dashboard as well.
            if (mainWindow == null || Servers == null || Servers.Count == 0)
                return;
            mainWindow.ConnectionView.ViewModel.SelectedServer = Servers[0];
            // The first server's Id is looked up among the country entries; if none matches,
            // CountryString keeps its old value.
            ServerEntry entry = ServerLookup.FindById<ServerEntry>(mainWindow.ServerList.Countries, Servers[0].Id);
            if (entry != null)
                mainWindow.CountryString = entry.CountryID;
        }

        /// <summary>
        /// Hides the marker and underline, keeping their layout space, and unchecks the radio so a
        /// hidden country does not stay selected.
        /// </summary>
        public void ShowIndicator()
        {
            Indicator.Visibility = Visibility.Hidden;
            Container.Visibility = Visibility.Hidden;
            Container.RadioOption.IsChecked = false;
        }
    }
}
