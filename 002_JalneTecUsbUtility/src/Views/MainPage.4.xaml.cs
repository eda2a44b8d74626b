using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using System.Runtime.Loader;
using CommunityToolkit.Mvvm.ComponentModel;
using Windows.ApplicationModel;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Uno.UI.Dispatching;
using Uno.Foundation.Logging;
using Microsoft.Extensions.Logging;

namespace JalneTec.UsbUtility.Views
{	
	public sealed partial class MainPage : Page
	{
	}
}
