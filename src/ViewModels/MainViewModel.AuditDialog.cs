/*
 * Shows the duplicate-review dialog over the main window, passing it this view model, the folder
 * path and the cluster groups.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Windows.Security.Credentials.UI;
using Windows.Storage.Pickers;
using Microsoft.UI;
using OpenCvSharp;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Views;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Opens the duplicate-review dialog for the analysed folder; does nothing while the main
        /// window or its content is unavailable.
        /// </summary>
        private async Task LaunchAudit(string folderPath, List<AuditClusterGroup> clusterGroups)
        {
            // The null-conditional chain yields null if the window, its content or the XamlRoot is
            // missing, so one check covers all three.
            var xamlRoot = App.MainWindow?.Content?.XamlRoot;
            if (xamlRoot == null) return;

            // Setting XamlRoot before ShowAsync places the dialog in the main window's visual
            // tree.
            var dlg = new AuditDuplicatesDialog(this, folderPath, clusterGroups) { XamlRoot = xamlRoot };
            // Awaiting here means callers that await LaunchAudit resume only after the dialog
            // closes.
            await dlg.ShowAsync();
        }
    }
}
