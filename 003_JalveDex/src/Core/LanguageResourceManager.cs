/*
 * Serves localized UI strings through one static property per text key. Each property calls Get,
 * and Get receives the property's own name as the key. Get picks the language from the settings
 * service and looks the key up in that language. It falls back to English and then to the key
 * itself. Load parses each embedded language file only once and keeps the result in a shared,
 * locked cache.
 */
using System.Runtime.CompilerServices;
using JalveDex.Models;
using JalveDex.Services;

namespace JalveDex.Core;

/// <summary>
/// Localized UI texts. Each language is a KEY=text file embedded from Resources/Languages;
/// the language is SettingService.Language, and English is used when it cannot be had or a key is missing.
/// </summary>
public static class LanguageResourceManager
{
    /// <summary>
    /// Cache of parsed texts per language. It is filled on first use and never cleared, so each
    /// resource is read once per process. A language without a resource is cached as an empty
    /// dictionary, so its lookups always fall through to English.
    /// </summary>
    private static readonly Dictionary<Language, Dictionary<string, string>> _texts = new();

    /// <summary>
    /// CallerMemberName supplies the calling property's name as the key, so LBL_OK looks up
    /// "LBL_OK". The property names must match the keys in the files exactly.
    /// </summary>
    private static string Get([CallerMemberName] string key = "")
    {
        // The language is read on every call, so a changed setting applies to the next read. If
        // the service provider or SettingService is unavailable, English is used.
        var language = MauiProgram.Services?.GetService<SettingService>()?.Language ?? Language.English;
        // Lookup order: current language, then English, then the key itself. A key missing from
        // both files shows as its own name, for example "LBL_OK". When the language is English,
        // both lookups hit the same cached dictionary.
        return Load(language).TryGetValue(key, out var text) || Load(Language.English).TryGetValue(key, out text) ? text : key;
    }

    private static Dictionary<string, string> Load(Language language)
    {
        // The lock makes a first request from several threads parse a file once and keeps the
        // shared dictionary consistent while it is written.
        lock (_texts)
        {
            if (_texts.TryGetValue(language, out var texts))
                return texts;

            texts = new Dictionary<string, string>();
            var assembly = typeof(LanguageResourceManager).Assembly;
            // The resource is found by name suffix built from the enum name, so Language.Spanish
            // needs a resource ending in ".Languages.Spanish.txt". Only the first match is used.
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith($".Languages.{language}.txt"));
            if (name != null)
            {
                // The stream is taken as non-null because the name came from the assembly's own
                // resource list.
                using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
                // Reads until ReadLine returns null at the end of the stream.
                while (reader.ReadLine() is { } line)
                {
                    // Only the first '=' splits the line, so a text may itself contain '='.
                    int index = line.IndexOf('=');
                    // Lines without '=', or that start with it, are skipped, such as blank lines.
                    // The key is trimmed but the text is kept as written, with the two characters
                    // backslash-n turned into a real line break. A repeated key keeps its last
                    // value.
                    if (index > 0)
                        texts[line[..index].Trim()] = line[(index + 1)..].Replace("\\n", "\n");
                }
            }
            // Even an empty dictionary is stored, so a missing file is not searched for again.
            return _texts[language] = texts;
        }
    }

    /// <summary>
    /// Every property below follows this pattern. It computes the text on each access, and adding a
    /// text means adding a property and the same key in the language files.
    /// </summary>
    public static string LBL_ABOVE => Get();
    public static string LBL_ADDRESS => Get();
    public static string LBL_ADD_ADDRESS => Get();
    public static string LBL_ADD_BARCODE => Get();
    public static string LBL_ADD_COUNTER => Get();
    public static string LBL_ADD_DATE_TIME => Get();
    public static string LBL_ADD_IMAGE => Get();
    public static string LBL_ADD_SHAPE => Get();
    public static string LBL_ADD_TEXT => Get();
    public static string LBL_ADVANCED => Get();
    public static string LBL_ADVANCED_OPTIONS => Get();
    public static string LBL_ALIGNMENT => Get();
    public static string LBL_ALIGN_CENTER => Get();
    public static string LBL_ALIGN_LEFT => Get();
    public static string LBL_ALIGN_RIGHT => Get();
    public static string LBL_APPLY => Get();
    public static string LBL_AUTO_SERIAL => Get();
    public static string LBL_AUTO_UPDATE => Get();
    public static string LBL_BACK => Get();
    public static string LBL_BACKGROUND => Get();
    public static string LBL_BARCODE => Get();
    public static string LBL_BARCODE_DATA => Get();
    public static string LBL_BARCODE_ID => Get();
    public static string LBL_BARCODE_POSITION => Get();
    public static string LBL_BARCODE_SETTINGS => Get();
    public static string LBL_BARCODE_TYPE => Get();
    public static string LBL_BELOW => Get();
    public static string LBL_BOTTOM => Get();
    public static string LBL_BRING_FRONT => Get();
    public static string LBL_BROWSE_FILES => Get();
    public static string LBL_CANCEL => Get();
    public static string LBL_CHANGE_FILE => Get();
    public static string LBL_CONTACTS => Get();
    public static string LBL_CONTENT => Get();
    public static string LBL_COPY => Get();
    public static string LBL_CORNER_RADIUS => Get();
    public static string LBL_COUNTER => Get();
    public static string LBL_COUNTER_PROPERTIES => Get();
    public static string LBL_CUT => Get();
    public static string LBL_DATA_PRIVACY => Get();
    public static string LBL_DATA_SOURCE => Get();
    public static string LBL_DATE_AUTO_UPDATE => Get();
    public static string LBL_DATE_TIME => Get();
    public static string LBL_DATE_TIME_PROPERTIES => Get();
    public static string LBL_DELETE => Get();
    public static string LBL_DELETE_OBJECT => Get();
    public static string LBL_DIMENSIONS => Get();
    public static string LBL_DONE => Get();
    public static string LBL_DRAG_DROP => Get();
    public static string LBL_DUPLICATE => Get();
    public static string LBL_EDIT => Get();
    /// <summary>
    /// Language names are looked up like any other key, so they appear in the current language, or
    /// in English when the key is missing.
    /// </summary>
    public static string LBL_ENGLISH => Get();
    public static string LBL_FILE => Get();
    public static string LBL_FILL_COLOR => Get();
    public static string LBL_FIX_ADDRESS => Get();
    public static string LBL_FONT => Get();
    public static string LBL_FONT_FAMILY => Get();
    public static string LBL_FONT_SIZE => Get();
    public static string LBL_FORMAT => Get();
    public static string LBL_FRENCH => Get();
    public static string LBL_FROM_DATA => Get();
    public static string LBL_GERMAN => Get();
    public static string LBL_GRID_SNAPPING => Get();
    public static string LBL_HEIGHT => Get();
    public static string LBL_HELP => Get();
    public static string LBL_HORIZONTAL => Get();
    public static string LBL_HUMAN_READABLE_TEXT => Get();
    public static string LBL_IMAGE => Get();
    public static string LBL_IMAGE_PROPERTIES => Get();
    public static string LBL_IMB_FIELDS => Get();
    public static string LBL_IMPORT_ADDRESS => Get();
    public static string LBL_IMPORT_ADDRESSES => Get();
    public static string LBL_IMPORT_CSV_EXCEL => Get();
    public static string LBL_INCREMENT_BY => Get();
    public static string LBL_INSERT => Get();
    public static string LBL_INVALID_SIZE => Get();
    public static string LBL_ITALIAN => Get();
    public static string LBL_LABELS_NUMBER => Get();
    public static string LBL_LABEL_SIZE => Get();
    /// <summary>
    /// If the current file lacks this key but English has it, the English text is shown. Only a key
    /// absent from both files shows its raw name.
    /// </summary>
    public static string LBL_LANGUAGE => Get();
    public static string LBL_LARGE => Get();
    public static string LBL_LAYOUT => Get();
    public static string LBL_LEFT => Get();
    public static string LBL_LETTER_SPACING => Get();
    public static string LBL_LINE_SPACING => Get();
    public static string LBL_MAILER_ID => Get();
    public static string LBL_MAINTAIN_ASPECT_RATIO => Get();
    public static string LBL_MANUAL => Get();
    public static string LBL_MAP_COLUMNS => Get();
    public static string LBL_MARGINS => Get();
    public static string LBL_MEDIUM => Get();
    public static string LBL_NEW_LABEL => Get();
    public static string LBL_NONE => Get();
    public static string LBL_NOTICE => Get();
    public static string LBL_NO_IMAGE => Get();
    public static string LBL_OK => Get();
    public static string LBL_OPEN => Get();
    public static string LBL_OPEN_EXISTING => Get();
    public static string LBL_OPTIONS => Get();
    public static string LBL_PASTE => Get();
    public static string LBL_POSITION_SIZE => Get();
    public static string LBL_PREFIX => Get();
    public static string LBL_PREVIEW_DATA => Get();
    public static string LBL_PRINT => Get();
    public static string LBL_QUICK => Get();
    public static string LBL_RECENT_FILES => Get();
    public static string LBL_REDO => Get();
    public static string LBL_REIMPORT_ADDRESSES => Get();
    public static string LBL_RESET => Get();
    public static string LBL_RESET_ORIGINAL_SIZE => Get();
    public static string LBL_RESTART => Get();
    public static string LBL_RIGHT => Get();
    public static string LBL_ROTATION => Get();
    public static string LBL_RULER_UNITS => Get();
    public static string LBL_SAVE => Get();
    public static string LBL_SAVE_AS => Get();
    public static string LBL_SELECT_ADDRESS => Get();
    public static string LBL_SELECT_COLUMN => Get();
    public static string LBL_SELECT_IMAGE => Get();
    public static string LBL_SEND_BACK => Get();
    public static string LBL_SERIAL_NUMBER => Get();
    public static string LBL_SERVICE_TYPE => Get();
    public static string LBL_SETTINGS => Get();
    public static string LBL_SHAPE => Get();
    public static string LBL_SHAPE_PROPERTIES => Get();
    public static string LBL_SHAPE_TYPE => Get();
    public static string LBL_SHOW_BORDER => Get();
    public static string LBL_SHOW_GRID => Get();
    public static string LBL_SHOW_TEXT => Get();
    public static string LBL_SIZE => Get();
    public static string LBL_SMALL => Get();
    public static string LBL_SNAP_GRID => Get();
    public static string LBL_SNAP_SNAPLINES => Get();
    public static string LBL_SPANISH => Get();
    public static string LBL_START_VALUE => Get();
    public static string LBL_STROKE_COLOR => Get();
    public static string LBL_STROKE_WIDTH => Get();
    public static string LBL_STYLE => Get();
    public static string LBL_SUFFIX => Get();
    public static string LBL_SUPPORT => Get();
    public static string LBL_SUPPORT_HOME => Get();
    public static string LBL_TEXT => Get();
    public static string LBL_TEXT_ALIGNMENT => Get();
    public static string LBL_TEXT_COLOR => Get();
    public static string LBL_TEXT_ORIENTATION => Get();
    public static string LBL_TEXT_POSITION => Get();
    public static string LBL_TEXT_PROPERTIES => Get();
    public static string LBL_TOP => Get();
    public static string LBL_UNDO => Get();
    public static string LBL_UNIT_INCHES => Get();
    public static string LBL_UPDATE_NOTES => Get();
    public static string LBL_USE_SAMPLE_DATA => Get();
    public static string LBL_VERSION_NUMBER => Get();
    public static string LBL_VERTICAL => Get();
    public static string LBL_VIEW => Get();
    public static string LBL_VIEW_LICENSES => Get();
    public static string LBL_WIDTH => Get();
    public static string LBL_ZOOM_FIT => Get();
    public static string LBL_ZOOM_IN => Get();
    public static string LBL_ZOOM_OUT => Get();
    /// <summary>
    /// Keys starting with MSG_ resolve the same way as the LBL_ ones. They are only a naming group
    /// inside the same files.
    /// </summary>
    public static string MSG_APP_UPDATE => Get();
    public static string MSG_APP_UPDATE_SUCCESS => Get();
    public static string MSG_COUNTER_PRINT => Get();
    public static string MSG_DATA_PRIVACY => Get();
    public static string MSG_DOWNLOAD_FAILED => Get();
    public static string MSG_EDIT_ADD_OBJECT => Get();
    /// <summary>
    /// Values containing the escaped line break come back with real line breaks, since Load
    /// converts them when parsing.
    /// </summary>
    public static string MSG_HEIGHT_EXCEED_IN => Get();
    public static string MSG_HEIGHT_EXCEED_MM => Get();
    public static string MSG_IMPORT_ADDRESS => Get();
    public static string MSG_LANGUAGE_UPDATE => Get();
    public static string MSG_MORE_ADDRESSES => Get();
    public static string MSG_NOTICE => Get();
    public static string MSG_PRINT_CHECK => Get();
    public static string MSG_RULER_UNITS => Get();
    public static string MSG_SNAP_GRID => Get();
    public static string MSG_SNAP_SNAPLINES => Get();
    public static string MSG_SUPPORT => Get();
    public static string MSG_WELCOME_PAGE => Get();
    public static string MSG_WIDTH_EXCEED_IN => Get();
    /// <summary>
    /// These are plain static properties with no change notification. A binding that reads one once
    /// keeps the old language's text until it reads again.
    /// </summary>
    public static string MSG_WIDTH_EXCEED_MM => Get();
}
