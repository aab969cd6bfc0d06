using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarviTor.WPF.Dialogues;

namespace GarviTor.DotSpatial.Utilities.Projections
{
    /// <summary>Picks a coordinate system and zone that <see cref="Projecting"/> can project to.</summary>
    public static class ProjectionSelectorDialogue
    {
        /// <summary>True when a system and zone are chosen; they are then in projection and zone.</summary>
        public static bool Show(Style buttonStyle, string initialProjection, string initialZone, out string projection, out string zone)
        {
            ComboBox projections = null, zones = null;
            var accepted = DialogueWindow.Show("Coordinate system and zone:", "Projection", buttonStyle, () =>
            {
                projections = new ComboBox { ItemsSource = Projecting.CoordinateSystems.ToList(), Margin = new Thickness(0, 0, 0, 6) };
                zones = new ComboBox();
                projections.SelectionChanged += (_, _) => zones.ItemsSource = Projecting.CoordinateSystemZones(projections.SelectedItem as string).ToList();
                projections.SelectedItem = initialProjection;
                zones.SelectedItem = initialZone;
                var panel = new StackPanel();
                panel.Children.Add(projections);
                panel.Children.Add(zones);
                return panel;
            }, "OK", "Cancel");
            projection = accepted ? projections.SelectedItem as string : initialProjection;
            zone = accepted ? zones.SelectedItem as string : initialZone;
            return accepted && projection != null && zone != null;
        }
    }
}
