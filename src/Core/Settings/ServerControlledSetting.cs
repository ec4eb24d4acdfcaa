/*
 * The hand-off of one client setting to the server. While controlled, the setting shows the
 * server's value and the user's own value waits, as text, in the kept entry; when control ends, on
 * Release, and at start-up with a non-empty kept entry, the user's value comes back and the kept
 * entry is emptied. The setting and its kept entry are reached only through the delegates.
 */
using System;
using System.Collections.Generic;

namespace DiscoverySync.Core.Settings
{
    /// <summary>
    /// Matches Enum.TryParse and bool.TryParse.
    /// </summary>
    public delegate bool SettingParser<T>(string text, out T value);

    public sealed class ServerControlledSetting<T>
    {
        private readonly Func<T> _get;
        private readonly Action<T> _set;
        private readonly Func<string> _getKept;
        private readonly Action<string> _setKept;
        private readonly SettingParser<T> _parse;
        private bool _controlled;

        public ServerControlledSetting(Func<T> get, Action<T> set, Func<string> getKept, Action<string> setKept, SettingParser<T> parse)
        {
            _get = get;
            _set = set;
            _getKept = getKept;
            _setKept = setKept;
            _parse = parse;
            // A kept value left by a session that ended without handing it back.
            Restore();
        }

        public void Update(bool controlled, T serverValue)
        {
            if (!controlled)
            {
                if (_controlled)
                {
                    Release();
                }

                return;
            }

            if (!_controlled)
            {
                _setKept(Convert.ToString(_get(), System.Globalization.CultureInfo.InvariantCulture));
                _controlled = true;
            }

            if (!EqualityComparer<T>.Default.Equals(_get(), serverValue))
            {
                _set(serverValue);
            }
        }

        public void Release()
        {
            _controlled = false;
            Restore();
        }

        private void Restore()
        {
            string kept = _getKept();
            if (string.IsNullOrEmpty(kept))
            {
                return;
            }

            if (_parse(kept, out T value))
            {
                _set(value);
            }

            _setKept(string.Empty);
        }
    }
}
