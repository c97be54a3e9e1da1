using System.Collections.Generic;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Domain.Entities
{
    /// <summary>
    /// Mutable settings for one provider. Parameters is init-only, but an object initializer can
    /// still assign a new dictionary, which would drop the case-insensitive comparer.
    /// </summary>
    public sealed class AIProviderConfig
    {
        public AIProviderType Type { get; set; }
        /// <summary>
        /// Defaults to false, so a new config stays off until it is enabled explicitly.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The provider API key, protected as a DPAPI local-machine string
        /// (<c>DpapiSecretProtector</c>). This property round-trips the
        /// CIPHERTEXT stored in <c>AppSettings.json</c>; it is NEVER the plaintext.
        /// </summary>
        public string? ApiKeyProtected { get; set; }

        /// <summary>The user's explicit model pick for this provider. null =
        /// the catalog's reported default ("Padrão").</summary>
        public string? SelectedModel { get; set; }

        /// <summary>
        /// Open key-value bag for provider-specific knobs not worth their own typed
        /// field. A provider that does not use a given key simply ignores it — no
        /// schema change needed. Always present (never null) so callers can index
        /// it unconditionally. Keys are compared case-insensitively.
        /// </summary>
        public Dictionary<string, string> Parameters { get; init; } =
            new(System.StringComparer.OrdinalIgnoreCase);
    }
}
