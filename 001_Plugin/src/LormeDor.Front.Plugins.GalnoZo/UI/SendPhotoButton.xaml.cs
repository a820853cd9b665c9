/*
 * A WPF window with one button; its click handler only calls the static GalnoZoOverlay.TakePhoto,
 * and InitializeComponent must run first so the XAML-defined button exists.
 */
using System.Windows;
using System.Windows.Controls;

namespace LormeDor.Front.Plugins.GalnoZo.UI
{
	/// <summary>
	/// Interaction logic for SendPhotoButton.xaml
	/// </summary>
	public partial class SendPhotoButton : Window
	{
		public SendPhotoButton()
		{
			InitializeComponent();
		}

		private void Click_Button_Click(object sender, RoutedEventArgs e)
		{
			GalnoZoOverlay.TakePhoto();
		}
	}
}
