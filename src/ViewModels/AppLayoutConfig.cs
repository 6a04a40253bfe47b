/*
 * Holds album and culler grid sizes and the album page size as change-notifying properties,
 * reached through one shared static instance so all users of Instance see the same values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoOrganizerAI.ViewModels;

public partial class AppLayoutConfig : ObservableObject
{
    public static AppLayoutConfig Instance { get; } = new AppLayoutConfig();

    /// <summary>
    /// The toolkit source generator implements each partial property so that setting it to a
    /// different value raises PropertyChanged, which lets bound views refresh.
    /// </summary>
    [ObservableProperty]
    public partial int AlbumGridImageSize { get; set; } = 233;

    [ObservableProperty]
    public partial int AlbumGridItemSize { get; set; } = 250;

    [ObservableProperty]
    public partial int AlbumPageSize { get; set; } = 26;

    [ObservableProperty]
    public partial int CullerGridImageSize { get; set; } = 233;

    [ObservableProperty]
    public partial int CullerGridItemSize { get; set; } = 250;
}
