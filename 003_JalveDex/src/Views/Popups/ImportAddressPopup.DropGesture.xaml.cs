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
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Behaviors;
using System.IO;
using System.Linq;
using CommunityToolkit.Maui.Views;
using JalveDex.Models;

namespace JalveDex.Views;

public partial class ImportAddressPopup : Popup
{
    private readonly Action<List<AddressData>, string> _onImportComplete;
    private readonly string _columnMappingFilePath;
    private string _currentFilePath;
    private List<DataEntryItem> _dataRows;
    private readonly Dictionary<string, string> _columnMapping;

    public ImportAddressPopup(Action<List<AddressData>, string> onImportComplete)
    {
        InitializeComponent();
        _onImportComplete = onImportComplete;
        _dataRows = new List<DataEntryItem>();
        _columnMapping = new Dictionary<string, string>();
        _columnMappingFilePath = Path.Combine(
            FileSystem.AppDataDirectory, 
            "column_mappings.json"
        );
        LoadContent();
        
        // Add drop events
        RegisterDropEvent();
    }

    private void RegisterDropEvent()
    {
        // Register drop events for the drop zone
        var dropGestureRecognizer = new DropGestureRecognizer
        {
            AllowDrop = true
        };

        dropGestureRecognizer.DragOver += (s, e) =>
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
        };

        dropGestureRecognizer.Drop += async (s, e) =>
        {
            try
            {
                if (e.PlatformArgs == null)
                    return;

                #if WINDOWS
                if (e.PlatformArgs.DragEventArgs is Microsoft.UI.Xaml.DragEventArgs nativeDropArgs)
                {
                    var items = await nativeDropArgs.DataView.GetStorageItemsAsync();
                    var files = items.OfType<Windows.Storage.StorageFile>().ToList();

                    var filePaths = files
                        .Where(f => f.Path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                        .Select(f => f.Path)
                        .ToList();

                    if (filePaths.Count > 0)
                    {
                        await CommunityToolkit.Maui.Alerts.Toast.Make("ファイルがドロップされました", CommunityToolkit.Maui.Core.ToastDuration.Short).Show();
                        OnFilesDroppedWindows(filePaths);
                    }
                }
                #elif MACCATALYST
                if (e.PlatformArgs.DropSession != null)
                {
                    // Files dragged in from outside the app come through their item providers, not as local objects
                    var droppedUrls = await Task.WhenAll(e.PlatformArgs.DropSession.Items
                        .Select(item => item.ItemProvider.LoadItemAsync(UniformTypeIdentifiers.UTTypes.FileUrl.Identifier, null)));
                    var fileItems = droppedUrls
                        .OfType<Foundation.NSUrl>()
                        .Where(url => url.PathExtension.Equals("csv", StringComparison.OrdinalIgnoreCase))
                        .Select(url => url.Path)
                        .ToList();

                    if (fileItems.Count > 0)
                    {
                        OnFilesDroppedWindows(fileItems);
                    }
                }
                #endif
            }
            catch (Exception)
            {
                // Silently handle errors during drop
            }
        };

        DropZoneContent.GestureRecognizers.Add(dropGestureRecognizer);
    }

    private void OnFilesDroppedWindows(List<string> filePaths)
    {
        try
        {
            if (filePaths == null || filePaths.Count == 0)
                return;

            _currentFilePath = filePaths[0];
            ShowColumnMapping(Path.GetFileName(_currentFilePath));
        }
        catch (Exception)
        {
            // Silently handle errors
        }
    }

    private void LoadContent()
    {
        var content = new VerticalStackLayout
        {
            MaximumWidthRequest = 1200,
            MaximumHeightRequest = 800,
            Background = Color.FromArgb("#FFFFFF"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                MainContent 
            }
        };

        Content = content;
    }

    private void ShowColumnMapping(string fileName)
    {
        InitialView.IsVisible = false;
        MappingView.IsVisible = true;
        FileNameLabel.Text = fileName;
        SetupPreview();
    }

    private void SetupPreview()
    {
        try
        {
            // CSVファイルの全行を読み込む
            var content = File.ReadAllText(_currentFilePath);
            var lines = content.Split('\n');
            
            if (lines.Length == 0) return;
            
            // プレビュー用の最大3行を取得（ヘッダー行と最初の2行）
            var previewRows = lines.Take(3).ToList();
            
            // CSVとして解析
            var headers = CsvParser.SplitCsvLine(previewRows[0]);

            // プレビュービューを初期化
            PreviewContent.Children.Clear();

            // ヘッダー行の作成
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star), // ヘッダー列
                    new ColumnDefinition(GridLength.Star), // マッピング
                    new ColumnDefinition(GridLength.Star), // 1行目
                    new ColumnDefinition(GridLength.Star), // 2行目
                    new ColumnDefinition(GridLength.Star)  // 3行目
                },
                BackgroundColor = Color.FromArgb("#F0F0F0"),
                Padding = new Thickness(8)
            };

            // ヘッダーラベルの追加
            var headerLabels = new[]
            {
                ("住所区分", 0),
                ("項目名", 1),
                ("先頭行", 2),
                ("2行目", 3),
                ("3行目", 4)
            };

            foreach (var (text, col) in headerLabels)
            {
                headerGrid.Add(new Label
                {
                    Text = text,
                    FontSize = 14,
                    TextColor = Color.FromArgb("#1F2937"),
                    HorizontalOptions = LayoutOptions.Center
                }, col);
            }

            // ユニークIDを表す疑似的なヘッダー行
            var uniqueIdGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star), // 項目名（ラベル）
                    new ColumnDefinition(GridLength.Star), // 項目名（値）
                    new ColumnDefinition(GridLength.Star), // 先頭行
                    new ColumnDefinition(GridLength.Star), // 2行目
                    new ColumnDefinition(GridLength.Star)  // 3行目
                },
                Padding = new Thickness(8),
                BackgroundColor = Color.FromArgb("#FFFFFF")
            };

            // ユニークIDのラベルを追加
            uniqueIdGrid.Add(new Label
            {
                Text = "ユニークID",
                TextColor = Color.FromArgb("#1F2937"),
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center
            }, 0);

            var uniqueIdPicker = new Picker
            {
                Title = "カラム",
                BackgroundColor = Color.FromArgb("#FFFFFF"),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                ItemsSource = new[] { "選択なし" }.Concat(headers).ToList(),
                SelectedIndex = 0
            };

            uniqueIdGrid.Add(uniqueIdPicker, 1);

            uniqueIdPicker.SelectedIndexChanged += (s, e) =>
            {
                if (uniqueIdPicker.SelectedIndex <= 0) { _columnMapping.Remove("UniqueId"); return; }

                var selectedColumn = headers[uniqueIdPicker.SelectedIndex - 1];
                _columnMapping["UniqueId"] = selectedColumn;
                var values = new List<string>();

                // 実際のデータ行から値を取得（インデックス1から、つまりヘッダー行を除外）
                for (int i = 1; i < Math.Min(4, lines.Length); i++)
                {
                    var rowValues = CsvParser.SplitCsvLine(lines[i]);
                    var headerIndex = headers.IndexOf(selectedColumn);
                    values.Add(headerIndex < rowValues.Count ? rowValues[headerIndex] : "");
                }

                // プレビュー行を更新（表示値を変更するだけ）
                uniqueIdGrid.Children.Clear();

                // ラベルを再追加
                uniqueIdGrid.Add(new Label
                {
                    Text = "ユニークID",
                    TextColor = Color.FromArgb("#1F2937"),
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.Center
                }, 0);

                // Pickerを再追加
                uniqueIdGrid.Add(uniqueIdPicker, 1);

                // 値ラベルを再追加
                if (values.Count >= 1)
                    uniqueIdGrid.Add(new Label
                    {
                        Text = values[0],
                        TextColor = Color.FromArgb("#1F2937"),
                        HorizontalOptions = LayoutOptions.Center
                    }, 2);

                if (values.Count >= 2)
                    uniqueIdGrid.Add(new Label
                    {
                        Text = values[1],
                        TextColor = Color.FromArgb("#1F2937"),
                        HorizontalOptions = LayoutOptions.Center
                    }, 3);

                if (values.Count >= 3)
                    uniqueIdGrid.Add(new Label
                    {
                        Text = values[2],
                        TextColor = Color.FromArgb("#1F2937"),
                        HorizontalOptions = LayoutOptions.Center
                    }, 4);
            };

            // プレビュービューに行を追加
            PreviewContent.Children.Add(headerGrid);
            PreviewContent.Children.Add(uniqueIdGrid);
        }
        catch (Exception)
        {
            // プレビュー設定中のエラーを静かに処理
        }
    }

    private void SetupColumnMapping()
    {
        try
        {
            
            InitialView.IsVisible = false;
            MappingView.IsVisible = true;

            // ファイル名を表示
            FileNameLabel.Text = Path.GetFileName(_currentFilePath);

            // プレビュー用にCSVを読み込む
            SetupPreview();
        }
        catch (Exception)
        {
            Toast.Make(
              "列マッピングの設定中にエラーが発生しました",
              CommunityToolkit.Maui.Core.ToastDuration.Long,
              14
          ).Show();
        }
        finally
        {
            InitialView.IsVisible = true;
        }
    }

    private void ShowInitialView()
    {
        MappingView.IsVisible = false;
        InitialView.IsVisible = true;
    }

    private void CompleteImport()
    {
        try
        {
            // AddressでCsvParserを使用してデータをインポート
            var importedData = CsvParser.ImportAddressData(_currentFilePath, _columnMapping);
            _onImportComplete(importedData, Path.GetFileName(_currentFilePath));

            // MappingViewを非アクティブにし、shareボタンを表示して元のレイアウトに戻る
            MappingView.IsVisible = false;
            InitialView.IsVisible = true;

            // ポップアップを閉じる
            Close();
        }
        catch (CsvParser.ColumnMappingException ex)
        {
            Toast.Make(
                $"標準列がマスターと一致しません:\n{string.Join(", ", ex.MissingColumns)}\nファイル: {ex.FileName}",
                CommunityToolkit.Maui.Core.ToastDuration.Long,
              14
            ).Show();
        }
        catch (IOException)
        {
            Toast.Make(
                "ファイルが他のプログラムで使用されています。\nファイルが開かれていないか確認してください。",
                CommunityToolkit.Maui.Core.ToastDuration.Long,
              14
            ).Show();
        }
        catch (UnauthorizedAccessException)
        {
            Toast.Make(
                "ファイルへのアクセス権限がありません。\n別のフォルダを選択してください。",
                CommunityToolkit.Maui.Core.ToastDuration.Long,
              14
            ).Show();
        }
        catch (Exception ex)
        {
            Toast.Make(
                $"データのインポートに失敗しました。\nエラー: {ex.Message}",
                CommunityToolkit.Maui.Core.ToastDuration.Long,
              14
            ).Show();
        }
    }

    private void UseSampleData()
    {
        try
        {
            // ポップアップを閉じる前にサンプルデータを取得
            var currentFileName = Path.GetFileName(_currentFilePath);
            var sampleData = CsvParser.ImportSampleAddressCsv();
            _onImportComplete(sampleData, currentFileName);

            // MappingViewを非アクティブにし、shareボタンを表示して元のレイアウトに戻る
            MappingView.IsVisible = false;
            InitialView.IsVisible = true;

            // ポップアップを閉じる
            Close();
        }
        catch (Exception ex)
        {
            Toast.Make($"サンプルデータのインポートに失敗しました: {ex.Message}",
                    CommunityToolkit.Maui.Core.ToastDuration.Short,
                    14).Show();
        }
    }

    private async void OnSelectedFilesClicked(object sender, TappedEventArgs e)
    {
        try
        {
            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".csv" } },
                { DevicePlatform.MacCatalyst, new[] { ".csv" } }
            });

            var result = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "CSVファイルを選択してください",
                FileTypes = customFileType
            });

            if (result != null && result.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                _currentFilePath = result.FullPath;
                ShowColumnMapping(result.FileName);
            }
        }
        catch (Exception)
        {
            await Toast.Make("ファイルの選択中にエラーが発生しました", CommunityToolkit.Maui.Core.ToastDuration.Short).Show();
        }
    }

    private void OnImportCancelClicked(object sender, EventArgs e)
    {
        Close();
    }

    private void OnImportSampleDataClicked(object sender, EventArgs e)
    {
        UseSampleData();
    }    

    private void OnMapCancelButtonClicked(object sender, EventArgs e)
    {
        MappingView.IsVisible = false;
        InitialView.IsVisible = true;
        Close();
    }

    private void OnMapBackButtonClicked(object sender, EventArgs e)
    {
        MappingView.IsVisible = false;
        InitialView.IsVisible = true;
    }

    private void OnMapImportButtonClicked(object sender, EventArgs e)
    {
        CompleteImport();
    }
}
