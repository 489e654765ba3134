/*
 * Runs the login page. On load it restores the saved username and password when App.SaveDetails is
 * true. The login button escapes the credentials into a query URL, stores them on App and starts
 * an asynchronous WebClient read. The completion handler either shows a message for a known error
 * reply or parses the reply into camera records in App.MyCams and navigates to MyCamPage.
 * Selecting a camera in LiveList highlights it, stores its fields and navigates to PasswordPage or
 * CamPage; a one-second timer then clears the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;

namespace MyWebcam
{
	public partial class MainPage : PhoneApplicationPage
	{
		/// <summary>
		/// Holds the TextBlock highlighted by the last selection, so the deselect branch can turn
		/// it back to white.
		/// </summary>
		private TextBlock txt;
		
		// Constructor
		public MainPage()
		{
			InitializeComponent();

			DataContext = App.ViewModel;
			this.Loaded += MainPage_Loaded;
		}

		private void MainPage_Loaded(object sender, RoutedEventArgs e)
		{
			if (!App.ViewModel.IsDataLoaded)
			{
				App.ViewModel.LoadData();
			}

			var saveDetails = false;

			// App.SaveDetails is nullable, and null counts as false, so nothing is restored until
			// the box has been checked once.
			if (App.SaveDetails != null)
			{
				saveDetails = (bool)App.SaveDetails;
			}

			if (saveDetails)
			{
				txtPass.Password = App.SavedPassword;
				txtUser.Text = App.SavedUsername;
				chkSave.IsChecked = App.SaveDetails;
			}
		}

		private void OnButLoginClick(object sender, EventArgs args)
		{
			StartProgressBar();

			const string loginUrl = "http://www.webcam-service.example/login_mob2.php?user={0}&pass={1}";

			// Escaping keeps characters such as & or spaces in the credentials from splitting the
			// query string, and null text becomes empty.
			string url = String.Format(loginUrl, Uri.EscapeDataString(txtUser.Text ?? String.Empty), Uri.EscapeDataString(txtPass.Password ?? String.Empty));

			App.Username = txtUser.Text;
			App.Password = txtPass.Password;

			// Saved copies are only overwritten while the box is checked, so unchecking it leaves
			// earlier saved values in place.
			if (chkSave.IsChecked.Value)
			{
				App.SavedUsername = txtUser.Text;
				App.SavedPassword = txtPass.Password;
			}

			WebClient wc = new WebClient();
			wc.OpenReadCompleted += OnWebClientOpenReadCompleted;
			// The completion handler stops the progress bar started above, on both its success and
			// failure paths.
			wc.OpenReadAsync(new Uri(url));
		}

		private void OnChkSaveChecked(object sender, EventArgs args)
		{
			App.SaveDetails = chkSave.IsChecked;
		}

		private void OnLiveListSelectionChanged(object sender, SelectionChangedEventArgs args)
		{
			var viewModel = LiveList.SelectedItem as ItemViewModel;

			if (viewModel != null)
			{
				// Finds the generated container whose Content is the selected item, then its first
				// TextBlock, depth-first.
				var container = LiveList.GetItemsWithContainers(true, true).OfType<ContentPresenter>().FirstOrDefault(i => (i.Content == LiveList.SelectedItem));
				
				txt = FindFirstElementInVisualTree<TextBlock>(container);
				txt.Foreground = new SolidColorBrush(Constants.FromName(Constants.ColorNames.SkyBlue));

				App.SelectedCamera = viewModel.CamData;

				// Field 5 picks the next page: a value equal to Constants.ONE goes to
				// PasswordPage. Field 17 replaces App.Username only when the record has at least
				// 18 fields.
				var hasPassword = viewModel.CamData[5];

				if (viewModel.CamData.Length > 17)
				{
					App.Username = viewModel.CamData[17];
				}
				
				if (hasPassword.Equals(Constants.ONE))
				{
					NavigationService.Navigate(new Uri("/PasswordPage.xaml", UriKind.Relative));
				}
				else
				{
					NavigationService.Navigate(new Uri("/CamPage.xaml", UriKind.Relative));
				}

				// Clearing the selection re-raises this handler with no selected item, which takes
				// the else branch and resets the highlight.
				var timer = new System.Windows.Threading.DispatcherTimer();
				timer.Interval = TimeSpan.FromSeconds(1);
				timer.Tick += delegate(object timerSender, EventArgs timerArgs)
				{
					LiveList.SelectedItem = null;
					timer.Stop();
				};
				timer.Start();
			}
			else
			{
				if (txt != null)
				{
					txt.Foreground = new SolidColorBrush(Constants.FromName(Constants.ColorNames.White));
				}
			}
		}

		private void OnWebClientOpenReadCompleted(object sender, OpenReadCompletedEventArgs args)
		{
			if (!args.Cancelled && args.Error == null)
			{
				StreamReader sr = new StreamReader(args.Result);
				string strResult = sr.ReadToEnd();

				sr.Close();

				// A reply starting with "<error>" that matches none of the known texts shows no
				// message and stays on this page.
				if (strResult.StartsWith("<error>") || strResult.Equals("NOT_REGISTERED"))
				{
					if (strResult.Equals("<error>no cameras</error>"))
					{
						MessageBox.Show("There are no cameras setup for this account.");
					}
					else if (strResult.Equals("<error>user not found</error>"))
					{
						MessageBox.Show("The username and/or password was not found. Please check and try again.");
					}
					else if (strResult.Equals("<error>no cameras online</error>"))
					{
						MessageBox.Show("Your camera(s) are currently offline. Please turn on your broadcaster.");
					}
					else if (strResult.Equals("<error>missing fields</error>"))
					{
						MessageBox.Show("Login has missing fields.");
					}
					else if (strResult.Equals("NOT_REGISTERED"))
					{
						MessageBox.Show(
							"Your account is not registered. Please download the latest broadcaster from www.webcam-service.example and create an account.");
					}
				}
				else
				{
					Dictionary<int, string[]> indexedDictionary = new Dictionary<int, string[]>();
					char[] sep = { '|' };
					char[] sep2 = { ';' };

					// For example, "a;b|c;d" becomes {0: [a, b], 1: [c, d]}. Empty entries are
					// dropped, so "a;;b" gives [a, b], and every later field moves down one place.
					string[] res = strResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);
					int counter = 0;

					foreach (string s in res)
					{
						string[] ss = s.Split(sep2, StringSplitOptions.RemoveEmptyEntries);
						indexedDictionary.Add(counter, ss);

						counter++;
					}

					App.MyCams = indexedDictionary;
					
					NavigationService.Navigate(new Uri("/MyCamPage.xaml", UriKind.Relative));
				}
			}
			else
			{
				MessageBox.Show("Error connecting to login page. Please check your device's Internet connection.");
			}

			StopProgressBar();
		}

		/// <summary>
		/// Searches depth-first: each child is tested, and if it is not a T, its whole subtree is
		/// searched before the next sibling. The parent itself is never tested, and null is
		/// returned when nothing matches.
		/// </summary>
		private T FindFirstElementInVisualTree<T>(DependencyObject parentElement) where T : DependencyObject
		{
			var count = VisualTreeHelper.GetChildrenCount(parentElement);
			if (count == 0)
				return null;

			for (int i = 0; i < count; i++)
			{
				var child = VisualTreeHelper.GetChild(parentElement, i);

				if (child != null && child is T)
				{
					return (T)child;
				}
				else
				{
					var result = FindFirstElementInVisualTree<T>(child);
					if (result != null)
						return result;
				}
			}
			return null;
		}

		private void StartProgressBar()
		{
			// BeginInvoke queues the change on the UI thread, so the change takes effect only
			// after the current handler returns.
			Deployment.Current.Dispatcher.BeginInvoke(delegate
			{
				customIndeterminateProgressBar.Visibility = Visibility.Visible;
			});
		}

		private void StopProgressBar()
		{
			Deployment.Current.Dispatcher.BeginInvoke(delegate
			{
				customIndeterminateProgressBar.Visibility = Visibility.Collapsed;
			});
		}
	}
}
