/*
 * Keeps three user settings in memory and in MAUI Preferences. The constructor loads the stored
 * values, and each property setter writes to Preferences only when the value actually changes.
 */
using JalveDex.Models;
using Microsoft.Maui.Storage;

namespace JalveDex.Services
{
    public class SettingService
    {
        private bool _autoUpdateStatus;
        private bool _dataPrivacyStatus;
        private Language _language;

        public bool AutoUpdateStatus
        {
            get => _autoUpdateStatus;
            set
            {
                // An unchanged value skips the Preferences write; the other two properties follow
                // the same pattern.
                if (_autoUpdateStatus != value)
                {
                    _autoUpdateStatus = value;
                    Preferences.Default.Set("pref_auto_update_status", _autoUpdateStatus);
                }
            }
        }

        public bool DataPrivacyStatus
        {
            get => _dataPrivacyStatus;
            set
            {
                if (_dataPrivacyStatus != value)
                {
                    _dataPrivacyStatus = value;
                    Preferences.Default.Set("pref_data_privacy_status", _dataPrivacyStatus);
                }
            }
        }

        public Language Language
        {
            get => _language;
            set
            {
                if (_language != value)
                {
                    _language = value;
                    // Stored as its integer value and cast back in LoadSetting.
                    Preferences.Default.Set("pref_language", (int)_language);
                }
            }
        }

        public SettingService()
        {
            LoadSetting();
        }

        /// <summary>
        /// Assigns the fields directly, so loading never writes back; unset keys fall back to
        /// English and to true for both flags.
        /// </summary>
        public void LoadSetting()
        {
            _language = (Language)Preferences.Default.Get("pref_language", (int)Language.English);

            _autoUpdateStatus = Preferences.Default.Get("pref_auto_update_status", true);
            _dataPrivacyStatus = Preferences.Default.Get("pref_data_privacy_status", true);
        }
    }
}
