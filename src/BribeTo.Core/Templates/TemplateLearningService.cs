using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

namespace BribeTo.Core.Templates;

/// <summary>
/// Resultado do aprendizado por agendamento.
/// </summary>
/// <param name="LearnedJson">JSON consolidado (mapa, <c>FormatoRelatorio</c>, vínculos…); pode ser vazio.</param>
/// <param name="FromCache"><c>true</c> quando reaproveitou o que já estava aprendido (sem custo de IA).</param>
/// <param name="Fingerprint">Assinatura da varredura usada (grava no manifesto).</param>
public sealed record TemplateLearningResult(
    string LearnedJson, bool FromCache, string Fingerprint);

/// <summary>
/// <para>Aprendizado por agendamento: varre os templates de saída, manda os arquivos
/// ao modelo escolhido e devolve um JSON consolidado — mapa, formato do relatório e
/// vínculos — que fica gravado.</para>
/// <para>A chave do aprendizado é <c>(schedule, provider, model)</c>; quando a pasta
/// mudou, chama o aprendizado incremental com o conhecimento anterior e a varredura
/// atual.</para>
/// </summary>
public sealed class TemplateLearningService
{
    private readonly ITemplateLearningStore _store;
    /// <param name="store">Armazenamento do aprendizado.</param>
    /// <exception cref="ArgumentNullException"><paramref name="store"/> é nulo.</exception>
    public TemplateLearningService(ITemplateLearningStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// Obtém ou aprende (cache por <c>scheduleId+provider+model</c>): sem
    /// registro → <paramref name="analyzeInitial"/>; com a pasta alterada →
    /// <paramref name="analyzeDelta"/>. O resultado (não vazio) é gravado.
    /// </summary>
    /// <param name="scheduleId">Id do agendamento no armazenamento.</param>
    /// <param name="provider">Provedor de IA escolhido (chave do aprendizado).</param>
    /// <param name="model">Modelo escolhido (chave do aprendizado).</param>
    /// <param name="manifest">Varredura atual (arquivos + fingerprint).</param>
    /// <param name="analyzeInitial">Chamada da IA para o aprendizado do zero.</param>
    /// <param name="analyzeDelta">Chamada da IA com o conhecimento anterior + a varredura atual (aprendizado incremental).</param>
    /// <param name="now">Instante (UTC) gravado como última atualização.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <exception cref="ArgumentNullException">Argumento obrigatório nulo.</exception>
    public async Task<TemplateLearningResult> GetOrLearnAsync(
        string scheduleId,
        AIProviderType provider,
        string model,
        TemplatesManifest manifest,
        Func<TemplatesManifest, CancellationToken, Task<string>> analyzeInitial,
        Func<string, TemplatesManifest, CancellationToken, Task<string>> analyzeDelta,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scheduleId);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(analyzeInitial);
        ArgumentNullException.ThrowIfNull(analyzeDelta);

        // The cache key includes provider and model, so switching model on the same schedule
        // starts from scratch rather than reusing another model's learning.
        var cached = _store.Get(scheduleId, provider, model);
        if (cached is not null)
        {
            // Ordinal match on the fingerprint means any file add, removal, rename, size or
            // content change triggers relearning; a last-write-time change alone does not, since
            // the fingerprint omits it.
            if (string.Equals(cached.Fingerprint, manifest.Fingerprint, StringComparison.Ordinal))
                return new TemplateLearningResult(cached.LearnedJson, FromCache: true, cached.Fingerprint);

            // Pasta mudou: incremental — conhecimento anterior + varredura atual.
            var delta = await analyzeDelta(cached.LearnedJson, manifest, cancellationToken)
                .ConfigureAwait(false);
            // A blank incremental answer keeps the previous knowledge and its old fingerprint, so
            // the next call with the same folder tries the delta again instead of reporting it as
            // cached.
            if (string.IsNullOrWhiteSpace(delta))
                return new TemplateLearningResult(cached.LearnedJson, FromCache: true, cached.Fingerprint);

            // The new record replaces the old one for the same schedule, provider and model key,
            // carrying the current fingerprint so an unchanged folder hits the cache next time.
            _store.Upsert(new TemplateLearning(
                scheduleId, provider, model, manifest.Fingerprint, now, delta));
            return new TemplateLearningResult(delta, FromCache: false, manifest.Fingerprint);
        }

        // Sem registro do par (provedor, modelo): aprende do zero.
        var json = await analyzeInitial(manifest, cancellationToken).ConfigureAwait(false);
        // A blank initial answer is returned but not stored, so nothing is cached and the next
        // call learns from scratch again.
        if (string.IsNullOrWhiteSpace(json))
            return new TemplateLearningResult(string.Empty, FromCache: false, manifest.Fingerprint);

        // Only a non-blank result is persisted; "now" becomes the last-update instant that the
        // learning policy later compares against its interval.
        _store.Upsert(new TemplateLearning(
            scheduleId, provider, model, manifest.Fingerprint, now, json));
        return new TemplateLearningResult(json, FromCache: false, manifest.Fingerprint);
    }
}
