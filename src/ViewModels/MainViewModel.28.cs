using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using WindowsFile = Windows.Storage.StorageFile;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
}
