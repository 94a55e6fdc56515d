/*
 * Builds the main page's navigation bar in code and handles the scanner tap, a per-label
 * validation pass and image-size reading for label templates. The constructor adds buttons that
 * move between Shell routes or show help, then puts them at the top of the page's stack layout. A
 * tap on the scanner first reads the stored license email, runs SiguienteValidarMantenimiento if
 * the email is empty, and opens the external scan link only once an email exists.
 * GetImageDimensionsFromBytes reads width and height straight from PNG, JPEG, GIF or BMP header
 * bytes, without decoding the image.
 */
using JalveDex.Models;
using JalveDex.ViewModels;
using Microsoft.Maui.Graphics;
using MauiColor = Microsoft.Maui.Graphics.Color;
namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();

        // Establecer altura inicial para evitar encogimiento excesivo
        if (this.HeightRequest < 0)
        {
            // Any negative HeightRequest, such as the unset default of -1, becomes 0; a value
            // already zero or above is left alone.
            this.HeightRequest = 0; // Altura explícita
        }

        // Añadir barra de navegación
        var navButtons = new HorizontalStackLayout { Spacing = 5 };

        var configBtn = new Button
        {
            Text = "⚙️ Configuración",
            BackgroundColor = MauiColor.FromArgb("#00AEEF")
        };
        configBtn.Clicked += async (s, e) =>
        {
            // A route that starts with "//" is absolute in Shell, so it replaces the current
            // navigation stack instead of pushing onto it.
            await Shell.Current.GoToAsync("//configuracion");
        };
        navButtons.Children.Add(configBtn);

        // Botón de Historial de Envíos
        var historialBtn = new Button
        {
            Text = "📋 Historial de Envíos",
            BackgroundColor = MauiColor.FromArgb("#6c757d")
        };
        historialBtn.Clicked += async (s, e) =>
        {
            await Shell.Current.GoToAsync("//historial");
        };
        navButtons.Children.Add(historialBtn);

        // Botón de Historial de Etiquetas
        var labelHistoryBtn = new Button
        {
            Text = "🏷️ Historial de Etiquetas",
            BackgroundColor = MauiColor.FromArgb("#FF9800")
        };
        labelHistoryBtn.Clicked += async (s, e) =>
        {
            await Shell.Current.GoToAsync("//labelhistory");
        };
        navButtons.Children.Add(labelHistoryBtn);

        // Botón de Ayuda
        var helpBtn = new Button
        {
            Text = "❓ Ayuda",
            BackgroundColor = MauiColor.FromArgb("#6c757d")
        };
        helpBtn.Clicked += async (s, e) =>
        {
            await ShowHelp();
        };
        navButtons.Children.Add(helpBtn);

        // Botón de Aviso Legal
        var legalBtn = new Button
        {
            Text = "⚖️ Aviso Legal",
            BackgroundColor = MauiColor.FromArgb("#6c757d")
        };
        legalBtn.Clicked += async (s, e) =>
        {
            await Shell.Current.GoToAsync("//legal");
        };
        navButtons.Children.Add(legalBtn);

        // Necesitamos insertar la barra de navegación al principio del layout
        var navBorder = new Border
        {
            Stroke = MauiColor.FromArgb("#e9ecef"),
            BackgroundColor = MauiColor.FromArgb("#f8f9fa"),
            Padding = 10,
            Margin = new Thickness(0, 0, 0, 10),
            Content = navButtons
        };

        // Insertar al principio
        if (this.Content is ScrollView scrollView && scrollView.Content is VerticalStackLayout layout)
        {
            // The bar is only added when the page content is a ScrollView wrapping a
            // VerticalStackLayout; with any other shape the buttons are built but never shown.
            layout.Children.Insert(0, navBorder);
        }

        // Suscribirse a los cambios de estado para actualizar la información del picker
        LanreviaLicenseState.SubscribeStateChanged(() =>
        {
            // The callback is sent to the main thread so that UpdatePickerStatus reads the picker
            // from the UI thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdatePickerStatus();
            });
        });

        // The first call runs right away and does not wait for a state change.
        UpdatePickerStatus();
    }

    private async Task ShowHelp()
    {
        var helpMessage = @"📋 GUÍA PASO A PASO PARA GENERAR ETIQUETA

1️⃣ PASO 1: Configurar los remitentes (si aún no lo has hecho).
• Pulsa el botón '⚙️ Configuración' y añade al menos un remitente.

2️⃣ PASO 2: Selecciona el remitente correspondiente a esta etiqueta del desplegable.

3️⃣ DUPLICAR ETIQUETA (opcional): Si el destinatario está entre un Código postal que no es comercial y comercial, pulsa en el botón '📄 Duplicar cliente (2 etiquetas)' para obtener 2 etiquetas.

4️⃣ PASO 3.a - OPCIONES AVANZADAS (opcional): Para personalizar tu etiqueta o los datos del remitente/destinatario, pulsa en el botón '⚙️ Editar Opciones Avanzadas' donde encontraras la previsualización y los datos editables del remitente y el destinatario.

5️⃣ PASO 3.b: Pulsa '📷 Escanear código de barras' para escanear el código con la cámara, o copia y pega SiteId/CodBarras manualmente y pulsa '🖨️ Generar e Imprimir Etiqueta'.

6️⃣ PASO 4: Finalizado el proceso, se inicia la descarga de los archivos de la etiqueta seleccionados en el menu para su impresión (los archivos seleccionados son Word y Designer).

7️⃣ La etiqueta se ha volcado en la tabla de historial de etiquetas, por si necesitas imprimir de nuevo, puedes buscarla mediante los filtros.";

        await DisplayAlert("📍 AYUDA - COMO USAR JALVEDEX", helpMessage, "Entendido");
    }

    void UpdatePickerStatus()
    {
        // The cast assumes ItemsSource is an IList of SenderProfile: a null source logs 0, and a
        // source of another type would throw InvalidCastException.
        System.Diagnostics.Debug.WriteLine($"🔍 DEBUG: Picker muestra {((IList<SenderProfile>)SenderPicker.ItemsSource)?.Count ?? 0} items");
    }

    private async void OnScannerTapped(object sender, TappedEventArgs e)
    {
        // Settings are read again on every tap, so a license activated elsewhere takes effect
        // without reopening the page.
        var settings = await SettingsService.LoadAsync();
        if (string.IsNullOrEmpty(settings.LicenseEmail))
        {
            // Si no hay licencia, intentar restaurar
            await SiguienteValidarMantenimiento();
            // SiguienteValidarMantenimiento's return value is not checked; the settings reload
            // that follows decides whether the scanner opens.
            settings = await SettingsService.LoadAsync();
        }

        if (string.IsNullOrEmpty(settings.LicenseEmail))
        {
            await DisplayAlert("Error", "Debe tener una licencia activada para abrir el escaner.", "OK");
            return;
        }

        string url = "https://scanner.example/labelscan/";
        string encodedReferer = Uri.EscapeDataString(url);
        string encodedEmail = Uri.EscapeDataString(settings.LicenseEmail);
        // Only the escaped page address goes into the custom-scheme link; EscapeDataString turns
        // characters such as ':' and '/' into percent codes so they survive as a single query
        // value.
        string finalUrl = $"ambirscan://open?url={encodedReferer}";

        await Launcher.Default.OpenAsync(finalUrl);
    }

    /// <summary>
    /// Returns false only when the email is missing or a call returns null; rejected labels show an
    /// alert but the loop goes on, so true can come back after rejections.
    /// </summary>
    private async Task<bool> SiguienteValidarMantenimiento()
    {
        var settings = await SettingsService.LoadAsync();

        if (string.IsNullOrEmpty(settings.LicenseEmail))
        {
            await DisplayAlert(
                "Licencia no activada",
                "Debe tener una licencia activada para realizar el mantenimiento automático.\n\nActive su licencia en Configuración > Licencia Lanrevia Shipping.",
                "OK");
            return false;
        }

        var licenseClient = new LicensingClientWrapper();
        // Each label is sent with its Extra1 as key and its DisplayName plus ".lbl" as name, so a
        // label named "Envio" goes out as "Envio.lbl".
        var labelsToCreate = LabelPrintService.AllLabels.Select(l => new {
            IdLabel = l.Extra1,
            Nombre = l.DisplayName + ".lbl"
        }).ToArray();

        foreach (var label in labelsToCreate)
        {
            string? labelBase64 = null;
            try
            {
                // Filtrar directamente por Extra1
                labelBase64 = AllCB.List.FirstOrDefault(t => t.Value.Extra1 == label.IdLabel).Value?.Base64;
            }
            catch
            {
                // The catch is reached only if the lookup itself throws; that label is skipped and
                // the next one is tried.
                await DisplayAlert("Error", $"Falta la configuracion de base64 en la etiqueta {label.Nombre}", "OK");
                continue;
            }

            var result = await licenseClient.SiguienteValidarNueva(
                settings.LicenseEmail,
                "WindowsXml",
                label.Nombre,
                labelBase64
            );

            if (result == null)
            {
                await DisplayAlert("Error", "Ha ocurrido un error inesperado validando la licencia.", "OK");
                return false;
            }

            if (!result.Aprobado)
            {
                // The message language follows the Idioma field of the result: "ESP" gives
                // Spanish, and any other value gives English.
                if (result.Idioma == "ESP")
                    await DisplayAlert("Error validación", "Mantenimiento automático no validado.\nConsulte en su administrador LanreviaAgency", "OK");
                else
                    await DisplayAlert("Error Validation", "Automatic maintenance not validated.\nPlease consult your LanreviaAgency administrator", "OK");
            }
        }

        return true;
    }


    #region Validar y mostrar value de la plantilla


    /// <summary>
    /// Convert.FromBase64String throws FormatException for text that is not valid Base64.
    /// </summary>
    private static byte[] Base64ToBytes(string base64) => System.Convert.FromBase64String(base64);

    /// <summary>
    /// Obtiene las dimensiones reales de la imagen desde sus bytes
    /// </summary>
    private (double Width, double Height) GetImageDimensionsFromBytes(byte[] imageBytes)
    {
        try
        {
            // 24 bytes is the least the PNG branch reads, which ends at index 23; shorter input
            // returns (0, 0) rather than the (100, 100) fallback.
            if (imageBytes == null || imageBytes.Length < 24)
                return (0, 0);

            // PNG: dimensiones en bytes 16-19 (ancho) y 20-23 (alto) - Big Endian
            if (imageBytes[0] == 0x89 && imageBytes[1] == 0x50 &&
                imageBytes[2] == 0x4E && imageBytes[3] == 0x47)
            {
                // PNG keeps width and height big-endian at bytes 16 to 23 of the IHDR chunk; the
                // bytes 00 00 01 F4 give 500.
                int width = (imageBytes[16] << 24) | (imageBytes[17] << 16) |
                           (imageBytes[18] << 8) | imageBytes[19];
                int height = (imageBytes[20] << 24) | (imageBytes[21] << 16) |
                            (imageBytes[22] << 8) | imageBytes[23];

                return (width, height);
            }

            // JPEG: buscar SOF0 (0xFFC0)
            if (imageBytes[0] == 0xFF && imageBytes[1] == 0xD8)
            {
                int offset = 2;

                // The bound keeps offset + 8 inside the array, which is the last byte a frame
                // header read needs.
                while (offset < imageBytes.Length - 9)
                {
                    if (imageBytes[offset] != 0xFF)
                    {
                        offset++;
                        continue;
                    }

                    byte marker = imageBytes[offset + 1];

                    // SOF0 (0xC0), SOF1 (0xC1), SOF2 (0xC2)
                    if (marker == 0xC0 || marker == 0xC1 || marker == 0xC2)
                    {
                        // In a frame segment, offset+2..3 is the length and offset+4 the
                        // precision, so height is at offset+5..6 and width at offset+7..8, both
                        // big-endian.
                        int height = (imageBytes[offset + 5] << 8) | imageBytes[offset + 6];
                        int width = (imageBytes[offset + 7] << 8) | imageBytes[offset + 8];
                        return (width, height);
                    }

                    // Saltar este segmento
                    if (marker == 0xD8 || marker == 0xD9 || marker == 0x01 ||
                        (marker >= 0xD0 && marker <= 0xD7))
                    {
                        // These markers have no length field, so only the two marker bytes are
                        // skipped.
                        offset += 2;
                    }
                    else
                    {
                        int segmentLength = (imageBytes[offset + 2] << 8) | imageBytes[offset + 3];
                        // The segment length counts its own two bytes but not the marker, so a
                        // length of 16 at offset 2 moves offset to 20.
                        offset += 2 + segmentLength;
                    }
                }
            }

            // GIF: cabecera "GIF"
            if (imageBytes[0] == 0x47 && imageBytes[1] == 0x49 && imageBytes[2] == 0x46)
            {
                // Little Endian para GIF
                int width = imageBytes[6] | (imageBytes[7] << 8);
                // GIF stores the logical screen size little-endian at bytes 6 to 9; the bytes 40
                // 01 give a width of 320.
                int height = imageBytes[8] | (imageBytes[9] << 8);
                return (width, height);
            }

            // BMP: "BM" en bytes 0-1, ancho en bytes 18-21, alto en bytes 22-25 (Little Endian)
            if (imageBytes[0] == 0x42 && imageBytes[1] == 0x4D)
            {
                int width = imageBytes[18] | (imageBytes[19] << 8) |
                           (imageBytes[20] << 16) | (imageBytes[21] << 24);
                // BMP height is negative for top-down images, so Math.Abs gives the row count
                // either way.
                int height = Math.Abs(imageBytes[22] | (imageBytes[23] << 8) |
                                    (imageBytes[24] << 16) | (imageBytes[25] << 24));
                return (width, height);
            }

            // Si no conocemos el formato, devolver valores por defecto
            return (100, 100);
        }
        catch
        {
            // A JPEG scan that runs past the end, or any other read that throws, ends here with
            // the same (100, 100) used for unknown formats.
            return (100, 100);
        }
    }

    #endregion

}
