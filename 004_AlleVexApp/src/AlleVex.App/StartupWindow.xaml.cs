/*
 * Loads the startup window's XAML, then tries to set its icon from the packaged resource, keeping
 * the default icon if loading throws.
 */
#pragma warning disable CA1416

using System;
using System.Windows;
using System.Windows.Media.Imaging;
namespace AlleVex.App;

/// <summary>
/// Interaction logic for <c>StartupWindow.xaml</c>
/// </summary>
public partial class StartupWindow : Window
{
	public StartupWindow()
	{
		InitializeComponent();
		TrySetWindowIcon();
	}

	private void TrySetWindowIcon()
	{
		try
		{
			Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/AlleVex.ico", UriKind.Absolute));
		}
		catch
		{
		}
	}
}
