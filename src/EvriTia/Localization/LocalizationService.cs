/*
 * Wraps IStringLocalizer<T> to return plain strings; a key with no resource comes back as the key
 * itself.
 */
using Microsoft.Extensions.Localization;

namespace EvriTia.Localization {
    public class LocalizationService<T> {
        private readonly IStringLocalizer<T> localizer;
        public LocalizationService(IStringLocalizer<T> localizer) {
            this.localizer = localizer;
        }
        public string GetLocalizedString(string key) {
            return localizer[key];
        }
    }
}
