/*
 * Immutable description of an available update: a component, its version and a download link, all
 * set once in the constructor.
 */
using System;

namespace FiscalCore.Utils.Update
{
    public class UpdateInfoDTO
    {
        public UpdateInfoDTO(string component, string version, string downloadUrl)
        {
            Component = component;
            Version = version;
            DownloadURL = downloadUrl;
        }

        /// <summary>
        /// Компонент
        /// </summary>
        public string Component { get; }
        /// <summary>
        /// Версия
        /// </summary>
        public string Version { get; }
        /// <summary>
        /// Ссылка для загрузки
        /// </summary>
        public string DownloadURL { get; }

        /// <summary>
        /// True only when all three values are non-null and non-empty. Whitespace-only values still
        /// count as valid.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Component)
                   && !string.IsNullOrEmpty(Version)
                   && !string.IsNullOrEmpty(DownloadURL);
        }
    }
}
