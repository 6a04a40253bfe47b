/*
 * Shows two prompts for the main view model: one offers to resume an interrupted scan from a saved
 * checkpoint, and one reports a folder audit that compares photos on disk with photos in albums.
 * The resume prompt waits for a XamlRoot before showing. On Resume it copies the scan options from
 * the checkpoint and calls ScanAsync if CanScan allows it; on Dismiss it clears the checkpoint.
 * The audit dialog builds all of its content in code. Its inline buttons hide the dialog, switch
 * SelectedTabIndex to 0 through RunOnUiAsync, and then start the duplicate analyzer or the
 * best-photo move. Once the dialog closes, its result either loads the missing list or copies the
 * missing paths to the clipboard.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // -------------------------------------------------------------------
        // Startup checkpoint
        // -------------------------------------------------------------------
        private async Task CheckForInterruptedScanAsync(ActiveScanCheckpoint checkpoint, XamlRoot? explicitXamlRoot = null)
        {
            // Any exception from waiting, showing the dialog or resuming the scan is logged as a
            // warning and swallowed, so it never reaches the caller.
            try
            {
                // A caller-supplied root takes priority; otherwise the root comes from the main
                // window's content, and any null link in that chain gives null.
                XamlRoot? xamlRoot = explicitXamlRoot ?? App.MainWindow?.Content?.XamlRoot;
                int retries = 0;
                // Polls every 100 ms for at most 30 tries, about three seconds of delay in total,
                // until a XamlRoot becomes available.
                while (xamlRoot == null && retries < 30)
                {
                    await Task.Delay(100);
                    xamlRoot = explicitXamlRoot ?? App.MainWindow?.Content?.XamlRoot;
                    retries++;
                }

                // When no root appears, the method returns without showing anything and without
                // clearing the checkpoint.
                if (xamlRoot == null) return;

                // The N0 format adds digit grouping, so 12345 scanned files appear as 12,345 in
                // cultures that group by commas. Path.GetFileName shows only the last segment of
                // the folder path.
                var dialog = new ContentDialog
                {
                    Title = "Resume Interrupted Scan?",
                    Content = $"An incomplete scan was detected for folder '{Path.GetFileName(checkpoint.FolderPath)}'.\n\n{checkpoint.ScannedFiles:N0} of {checkpoint.TotalFiles:N0} photos were processed before the application closed.\n\nWould you like to resume scanning from where you left off?",
                    PrimaryButtonText = "Resume Scan",
                    CloseButtonText = "Dismiss",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = xamlRoot
                };

                var result = await dialog.ShowAsync();
                // Only Resume counts as acceptance; the Dismiss button or closing by Escape both
                // give a non-Primary result and reach the clearing branch.
                if (result == ContentDialogResult.Primary)
                {
                    // Each option comes back from the checkpoint so the resumed scan runs with the
                    // settings of the interrupted one; ForceRescan alone is set to false rather
                    // than restored.
                    FolderPath = checkpoint.FolderPath;
                    ForceRescan = false;
                    EnableFaceDetection = checkpoint.EnableFaceDetection;
                    FaceMatchThreshold = checkpoint.FaceMatchThreshold;
                    EnableDuplicateDetection = checkpoint.EnableDuplicateDetection;
                    EnableSimilarityDetection = checkpoint.EnableSimilarityDetection;
                    DuplicateThreshold = checkpoint.DuplicateThreshold;
                    SimilarityThreshold = checkpoint.SimilarityThreshold;
                    IsCullerPaginationEnabled = checkpoint.IsCullerPaginationEnabled;

                    // If CanScan rejects the restored state, nothing further happens, and the
                    // checkpoint is not cleared here.
                    if (CanScan())
                    {
                        await ScanAsync(this);
                    }
                }
                else
                {
                    // Dismissed — clear the checkpoint so we don't re-prompt
                    _settingsService.ClearActiveScanCheckpoint();
                }
            }
            catch (Exception ex)
            {
                // The logger may be null, in which case the failure passes silently.
                _logger?.LogWarning(ex, "Interrupted scan dialog display skipped.");
            }
        }

        // -------------------------------------------------------------------
        // Folder audit vs albums
        // -------------------------------------------------------------------
        private async Task AuditFolderVsAlbumsAsync(string folderPath, List<PhotoScore> missingPhotos, int missingCount, int totalDisk, int existingCount)
        {
            // Unlike the resume prompt there is no retry: without a XamlRoot the audit dialog is
            // simply skipped. The three counts are shown as passed in, and missingCount, not
            // missingPhotos.Count, decides which buttons and cards appear.
            var xamlRoot = App.MainWindow?.Content?.XamlRoot;
            if (xamlRoot == null) return;

            // When missingCount is 0, the secondary and close texts are empty, so ContentDialog
            // hides those buttons and only OK remains.
            var dialog = new ContentDialog
            {
                Title = "📂 Folder Audit vs Photo Albums",
                XamlRoot = xamlRoot,
                PrimaryButtonText = missingCount > 0 ? "View Missing in Culler" : "OK",
                SecondaryButtonText = missingCount > 0 ? "Copy Missing Paths" : string.Empty,
                CloseButtonText = missingCount > 0 ? "Close" : string.Empty
            };

            var panel = new StackPanel { Spacing = 12, MaxWidth = 480 };

            panel.Children.Add(new TextBlock { Text = $"Scanned Folder: {folderPath}", Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap });

            // Three equal star-sized columns hold one card each, in the order on disk, in albums,
            // missing.
            var statsGrid = new Grid();
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.Margin = new Thickness(0, 4, 0, 4);

            // Each card is a low-alpha tinted Border around a centred number and caption; only the
            // album and missing numbers get their own green and orange text colours.
            var card1 = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(30, 255, 255, 255)), CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Margin = new Thickness(2) };
            var st1 = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            st1.Children.Add(new TextBlock { Text = totalDisk.ToString(), FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            st1.Children.Add(new TextBlock { Text = "On Disk", FontSize = 10, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
            card1.Child = st1;
            Grid.SetColumn(card1, 0);
            statsGrid.Children.Add(card1);

            var card2 = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 76, 175, 80)), CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Margin = new Thickness(2) };
            var st2 = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            st2.Children.Add(new TextBlock { Text = existingCount.ToString(), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 129, 199, 132)), HorizontalAlignment = HorizontalAlignment.Center });
            st2.Children.Add(new TextBlock { Text = "In Albums", FontSize = 10, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
            card2.Child = st2;
            Grid.SetColumn(card2, 1);
            statsGrid.Children.Add(card2);

            var card3 = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 152, 0)), CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Margin = new Thickness(2) };
            var st3 = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            st3.Children.Add(new TextBlock { Text = missingCount.ToString(), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 183, 77)), HorizontalAlignment = HorizontalAlignment.Center });
            st3.Children.Add(new TextBlock { Text = "Missing", FontSize = 10, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
            card3.Child = st3;
            Grid.SetColumn(card3, 2);
            statsGrid.Children.Add(card3);

            panel.Children.Add(statsGrid);

            // The analyzer card is added whatever the counts are, so it also appears on a perfect
            // match.
            var analyzerCard = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(35, 138, 43, 226)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(80, 186, 104, 200)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10)
            };
            var analyzerPanel = new StackPanel { Spacing = 8 };
            analyzerPanel.Children.Add(new TextBlock
            {
                Text = "⚡ Clustered Duplicates & Bursts Analyzer",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 225, 190, 231))
            });
            analyzerPanel.Children.Add(new TextBlock
            {
                Text = "Group burst duplicates and similar photos with lower scores, demarcating In-Album vs. Missing items with batch delete & move controls.",
                FontSize = 11,
                Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap
            });
            var analyzeDbBtn = new Button
            {
                Content = "✨ Analyze Clustered Duplicates",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 6, 12, 6),
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 124, 77, 255)),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255))
            };
            // Hide makes the pending ShowAsync below return with a None result, so neither
            // post-dialog branch runs when this button is used.
            analyzeDbBtn.Click += async (s, e) =>
            {
                dialog.Hide();
                // The Culler tab is selected before the analyzer runs.
                await RunOnUiAsync(() =>
                {
                    SelectedTabIndex = 0;
                    return SubmitClusteredDuplicatesAnalyzerAsync();
                });
            };
            analyzerPanel.Children.Add(analyzeDbBtn);
            analyzerCard.Child = analyzerPanel;
            panel.Children.Add(analyzerCard);

            // The move card exists only when something is missing, because the move is given this
            // folder's missing photos.
            if (missingCount > 0)
            {
                var moveCard = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(35, 46, 125, 50)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(80, 129, 199, 132)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10)
                };
                var movePanel = new StackPanel { Spacing = 8 };
                movePanel.Children.Add(new TextBlock
                {
                    Text = "📦 Move Best Photos to Albums",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 165, 214, 167))
                });
                movePanel.Children.Add(new TextBlock
                {
                    Text = "Automatically move only the highest-scoring keeper photos (Score ≥ 60) from this folder into albums, safely skipping inferior duplicates.",
                    FontSize = 11,
                    Opacity = 0.8,
                    TextWrapping = TextWrapping.Wrap
                });
                var autoMoveBtn = new Button
                {
                    Content = "🚀 Move Best Pics to Albums",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 6, 12, 6),
                    FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 46, 125, 50)),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255))
                };
                // Same pattern as the analyzer button: hide first, then switch to Culler before
                // moving this folder's best photos into albums.
                autoMoveBtn.Click += async (s, e) =>
                {
                    // The dialog is closed before the move starts, so the move runs without this
                    // dialog open.
                    dialog.Hide();
                    await RunOnUiAsync(() =>
                    {
                        SelectedTabIndex = 0;
                        // The folder path and the caller's missing list are both handed to the
                        // move, which selects the photos it actually moves.
                        return MoveBestGoodScorePhotosToAlbumsAsync(folderPath, allDiskMissingPhotos: missingPhotos);
                    });
                };
                movePanel.Children.Add(autoMoveBtn);
                moveCard.Child = movePanel;
                panel.Children.Add(moveCard);
            }

            // Exactly one summary line is added: a success note when nothing is missing, or a
            // warning that names the folder's last path segment.
            if (missingCount == 0)
            {
                panel.Children.Add(new TextBlock { Text = "✅ Perfect Match! All photos from this folder exist in your Photo Albums.", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 129, 199, 132)), FontWeight = FontWeights.SemiBold, FontSize = 12 });
            }
            else
            {
                panel.Children.Add(new TextBlock { Text = $"⚠️ {missingCount} photo(s) in '{Path.GetFileName(folderPath)}' are NOT in your albums.", FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 183, 77)) });
            }

            dialog.Content = panel;
            var dialogResult = await dialog.ShowAsync();

            // Primary with missingCount 0 is the plain OK button and does nothing.
            if (dialogResult == ContentDialogResult.Primary && missingCount > 0)
            {
                await RunOnUiAsync(() =>
                {
                    // The Culler tab is selected in the same UI call that fills the missing list.
                    SelectedTabIndex = 0;
                    // The photos found missing by the scan become the audit's missing list.
                    MissingFromAlbumsPhotos = new System.Collections.ObjectModel.ObservableCollection<PhotoScore>(missingPhotos);
                });
            }
            else if (dialogResult == ContentDialogResult.Secondary && missingCount > 0)
            {
                try
                {
                    // Paths are joined with Environment.NewLine, so three photos give three lines
                    // and no trailing newline.
                    var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    dataPackage.SetText(string.Join(Environment.NewLine, missingPhotos.Select(p => p.FilePath)));
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
                    // The status text changes only if the clipboard write succeeds; a failure is
                    // only logged.
                    StatusText = $"📋 Copied {missingCount} missing file paths to clipboard.";
                }
                catch (Exception clipEx) { _logger?.LogWarning(clipEx, "Clipboard copy failed"); }
            }
        }
    }
}
