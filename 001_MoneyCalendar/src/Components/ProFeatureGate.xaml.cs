/*
 * Placeholder control for a locked feature that displays a title and a description, both
 * defaulting to localized resource strings. Its activation handler opens the Pro window, owned by
 * the window hosting this control.
 */
using System.Windows;
using System.Windows.Controls;

namespace Money_Calendar.Components;

/// <summary>
/// Locked-feature preview: shows a title, a description and an activation
/// button that opens the Pro window.
/// </summary>
public partial class ProFeatureGate : UserControl {
  public static readonly DependencyProperty TitleProperty =
    DependencyProperty.Register(nameof(Title), typeof(string), typeof(ProFeatureGate),
      new PropertyMetadata(Properties.Resources.Title_ProFeature));

  public static readonly DependencyProperty DescriptionProperty =
    DependencyProperty.Register(nameof(Description), typeof(string), typeof(ProFeatureGate),
      new PropertyMetadata(Properties.Resources.Text_ProFeatureGate));

  public string Title {
    get => (string)GetValue(TitleProperty);
    set => SetValue(TitleProperty, value);
  }

  public string Description {
    get => (string)GetValue(DescriptionProperty);
    set => SetValue(DescriptionProperty, value);
  }

  public ProFeatureGate() {
    InitializeComponent();
  }

  void Activate_Click(object sender, RoutedEventArgs e) {
    // Window.GetWindow finds the window containing this control so ShowFor can attach the Pro
    // window to it.
    Money_Calendar.Views.ProWindow.ShowFor(Window.GetWindow(this));
  }
}
