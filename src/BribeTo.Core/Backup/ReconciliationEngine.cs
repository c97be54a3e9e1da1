using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.Core.Backup;

/// <summary>
/// OldValue and NewValue are null when nothing applies, e.g. a provider-level note or a removed
/// parameter.
/// </summary>
public sealed record ReconciliationNote(AIProviderType Provider, string Field, string? OldValue, string? NewValue, string Reason);

/// <summary>
/// Confronta as configurações importadas do backup com o catálogo de provedores/modelos atual
/// e autocorrige modelos/parâmetros descontinuados. Sempre informa em vez de
/// corromper em silêncio.
///
/// Casos tratados:
/// - modelo não existe mais → modelo disponível com o maior prefixo em comum; se nenhum, snapshot.DefaultModel;
/// - `budget_tokens` não suportado e o catálogo expõe `effort` → converte para `effort: medium`;
/// - demais parâmetros não suportados são removidos;
/// - parâmetros fora de AllowedValues são substituídos por "medium" (se permitido) ou pelo primeiro valor permitido.
/// </summary>
public static class ReconciliationEngine
{
    /// <summary>
    /// Mutates the providers in the document in place and returns one note per change; an empty
    /// list means nothing was altered.
    /// </summary>
    public static IReadOnlyList<ReconciliationNote> Reconcile(BackupDocument document, IProviderCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(catalog);

        var notes = new List<ReconciliationNote>();

        foreach (var provider in document.Providers)
        {
            var snapshot = catalog.TryGetSnapshot(provider.Type);
            if (snapshot == null)
            {
                // Providers missing from the catalog are left untouched, so their model and
                // parameters are not checked at all.
                notes.Add(new ReconciliationNote(provider.Type, "provedor", null, null,
                    "Provedor indisponível no momento — configuração mantida para revisão."));
                continue;
            }

            // Model runs before parameters, though the parameter checks use only the snapshot, not
            // the chosen model.
            ReconcileModel(provider, snapshot, notes);
            ReconcileParameters(provider, snapshot, notes);
        }

        return notes;
    }

    private static void ReconcileModel(Domain.Entities.AIProviderConfig provider, ProviderCapabilitySnapshot snapshot, List<ReconciliationNote> notes)
    {
        if (string.IsNullOrEmpty(provider.SelectedModel)) return;
        // An empty selection is kept, and matching is case-insensitive, so "GPT-4O" counts as
        // available.
        if (snapshot.AvailableModels.Contains(provider.SelectedModel, StringComparer.OrdinalIgnoreCase)) return;

        // replacement can be null when no model shares a prefix and the snapshot has no default;
        // the note then shows "(nenhum)".
        var replacement = ClosestModel(provider.SelectedModel, snapshot.AvailableModels) ?? snapshot.DefaultModel;
        var old = provider.SelectedModel;
        provider.SelectedModel = replacement;

        notes.Add(new ReconciliationNote(provider.Type, "modelo", old, replacement,
            $"Modelo '{old}' indisponível → usando '{replacement ?? "(nenhum)"}'."));
    }

    private static void ReconcileParameters(Domain.Entities.AIProviderConfig provider, ProviderCapabilitySnapshot snapshot, List<ReconciliationNote> notes)
    {
        // Keys are copied to a list because entries are removed and added during the loop.
        foreach (var key in provider.Parameters.Keys.ToList())
        {
            var value = provider.Parameters[key];

            // budget_tokens: converte para effort quando o catálogo expõe o parâmetro;
            // qualquer outro parâmetro não suportado é removido com aviso.
            if (!snapshot.SupportedParameters.Contains(key))
            {
                if (key.Equals("budget_tokens", StringComparison.OrdinalIgnoreCase) &&
                    snapshot.SupportedParameters.Contains("effort"))
                {
                    provider.Parameters.Remove(key);
                    // Any existing effort value is overwritten with "medium", and the newly added
                    // key is not revisited in this pass.
                    provider.Parameters["effort"] = "medium";
                    notes.Add(new ReconciliationNote(provider.Type, key, value, "effort=medium",
                        "'budget_tokens' descontinuado → convertido para 'effort: medium'."));
                }
                else
                {
                    provider.Parameters.Remove(key);
                    notes.Add(new ReconciliationNote(provider.Type, key, value, null,
                        $"Parâmetro '{key}' não é mais suportado → removido."));
                }
                continue;
            }

            // Parameters with no entry or an empty list in AllowedValues accept any value.
            if (snapshot.AllowedValues.TryGetValue(key, out var allowed) && allowed.Count > 0 &&
                !allowed.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                // Prefere o valor intermediário ("medium") quando existir; senão o primeiro.
                var fallback = allowed.Contains("medium", StringComparer.OrdinalIgnoreCase) ? "medium" : allowed[0];
                provider.Parameters[key] = fallback;
                notes.Add(new ReconciliationNote(provider.Type, key, value, fallback,
                    $"Valor '{value}' inválido para '{key}' → ajustado para '{fallback}'."));
            }
        }
    }

    /// <summary>Devolve o modelo disponível com o maior prefixo em comum com o desejado
    /// (ex.: "gpt-4o-2024-05"→"gpt-4o"). Devolve null se nenhum casa.</summary>
    private static string? ClosestModel(string desired, IReadOnlyList<string> available)
    {
        string? best = null;
        int bestScore = 0;
        foreach (var candidate in available)
        {
            var score = CommonPrefixLength(desired, candidate);
            // Strict greater-than keeps the first candidate on ties, so catalog order decides
            // between equal prefixes.
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        // Exige um prefixo razoável (pelo menos 4 chars em comum) para evitar trocar por
        // qualquer coisa aleatória — nesse caso o DefaultModel do snapshot é o último recurso.
        return bestScore >= 4 ? best : null;
    }

    private static int CommonPrefixLength(string a, string b)
    {
        var max = Math.Min(a.Length, b.Length);
        var i = 0;
        while (i < max && char.ToLowerInvariant(a[i]) == char.ToLowerInvariant(b[i])) i++;
        return i;
    }
}
