using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using System;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Behaviors;
using System.IO;
using System.Linq;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views;

public partial class ImportDataFilePopup : Popup
{
    private readonly Action<List<string>, List<Dictionary<string, string>>, string> _onImportComplete;

    /// <summary>
    /// The callback gets file paths, parsed rows and a kind string. This popup always passes an
    /// empty row list and leaves parsing to the receiver.
    /// </summary>
    public ImportDataFilePopup(Action<List<string>, List<Dictionary<string, string>>, string> onImportComplete)
    {
        InitializeComponent();
        _onImportComplete = onImportComplete;
        LoadContent();
        RegisterDropEvent();
    }

    private void LoadContent()
    {
        // Caps the popup at 1200 by 800, centres it on a white background, and makes the XAML
        // MainContent its only child.
        var content = new VerticalStackLayout
        {
            MaximumWidthRequest = 1200,
            MaximumHeightRequest = 800,
            Background = Color.FromArgb("#FFFFFF"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                MainContent // XAMLで定義したコンテンツを使用
            }
        };

        Content = content;
    }

    private void RegisterDropEvent()
    {
        // ドロップゾーンにドラッグアンドドロップイベントのハンドラを登録
        var dropGestureRecognizer = new DropGestureRecognizer
        {
            AllowDrop = true
        };
        
        // ドラッグオーバー時の処理
        dropGestureRecognizer.DragOver += (s, e) =>
        {
            // Reporting Copy during drag-over lets the platform allow a drop on this zone.
            e.AcceptedOperation = DataPackageOperation.Copy;
        };

        // ファイルドロップを処理
        dropGestureRecognizer.Drop += async (s, e) =>
        {
            await Toast.Make("ファイルがドロップされました", CommunityToolkit.Maui.Core.ToastDuration.Short).Show();
        };
        
        // ドロップゾーンにジェスチャーレコグナイザーを追加
        DropZoneContent.GestureRecognizers.Add(dropGestureRecognizer);
    }

    private void UseSampleData()
    {
        try
        {
            // The receiver gets the single path "sample", no rows and an empty kind string. Close
            // runs only if the callback returns without throwing.
            _onImportComplete(
                new List<string> { "sample" },
                new List<Dictionary<string, string>>(),
                "");

            // ポップアップを閉じる
            Close();
        }
        catch (Exception ex)
        {
            // サンプルデータのインポートに失敗した場合は静かに処理（ログなし）
        }
    }


    private async void OnSelectedFilesClicked(object sender, TappedEventArgs e)
    {
        try
        {
            // Only Windows and Mac Catalyst get a type filter here. On every platform the
            // extension check below is what limits the list.
            FilePickerFileType customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".xlsx", ".xls", ".csv" } },
                { DevicePlatform.MacCatalyst, new[] { ".xlsx", ".xls", ".csv" } }
            });

            var result = await FilePicker.PickMultipleAsync(new PickOptions
            {
                PickerTitle = "データファイルを選択してください (複数選択可)",
                FileTypes = customFileType
            });

            // Null means the picker was dismissed, so the popup stays open and the callback is not
            // called.
            if (result == null) return;

            // The match ignores case, so "Data.CSV" passes. Files with other extensions are
            // dropped without notice.
            var selectedFiles = result.Where(f =>
                f.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                f.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                f.FileName.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var filePaths = new List<string>();

            foreach (var file in selectedFiles)
            {
                // The copy keeps only the file name, so a cached file with the same name is
                // overwritten, because File.Create truncates it.
                var tempPath = Path.Combine(FileSystem.CacheDirectory, file.FileName);
                using (var sourceStream = File.OpenRead(file.FullPath))
                using (var destinationStream = File.Create(tempPath))
                {
                    await sourceStream.CopyToAsync(destinationStream);
                }
                // The callback receives the cache copies, not the picked originals.
                filePaths.Add(tempPath);
            }

            // Always invoke the import handler, delegating format-specific logic
            _onImportComplete(filePaths, new List<Dictionary<string, string>>(), "document");

            // ポップアップを閉じる
            Close();
 
        }
        catch (Exception ex)
        {
            // ファイル選択中にエラーが発生した場合はユーザーに知らせる
            await Toast.Make($"ファイルの読み込みに失敗しました: {ex.Message}", CommunityToolkit.Maui.Core.ToastDuration.Long).Show();
        }
    }

    /// <summary>
    /// Closing here never invokes the import callback.
    /// </summary>
    private void OnCancelClicked(object sender, EventArgs e)
    {
        Close();
    }

    private void OnSampleDataClicked(object sender, EventArgs e)
    {
        UseSampleData();
    }

    private void OnCancelButtonClicked(object sender, EventArgs e)
    {
        Close();
    }

    private void OnBackButtonClicked(object sender, EventArgs e)
    {
        try
        {
            // Always show initial view
            ShowInitialView();
        }
        catch (Exception)
        {
            // 戻り処理中にエラーが発生した場合は静かに処理（ログなし）
        }
    }

    /// <summary>
    /// Only switches visibility back to the initial view. No picked state is cleared.
    /// </summary>
    private void ShowInitialView()
    {
        MappingView.IsVisible = false;
        InitialView.IsVisible = true;
    }
}
