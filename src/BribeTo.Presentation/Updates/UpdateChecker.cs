using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace BribeTo.Presentation.Updates;

public enum UpdateAvailability
{
    None,
    Available,
    Skipped,
}

/// <summary>Versões que o usuário escolheu pular.</summary>
public interface ISkippedVersionStore
{
    bool IsSkipped(string version);
    void Skip(string version);
}

public static class AppVersion
{
    /// <summary>A versão do executável em execução (maior.menor.revisão).</summary>
    public static string Current =>
        (Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>O <c>version.json</c> publicado: a versão oferecida, de onde baixá-la e o que mudou.</summary>
public sealed record UpdateManifest(string Version, string Url, string? Notes);

/// <summary>Decide, para um manifesto, se há versão mais nova e se o usuário a pulou.</summary>
public sealed class UpdateChecker(string current, ISkippedVersionStore skipped)
{
    public UpdateDecision Decide(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!Version.TryParse(manifest.Version, out var offered) || !Version.TryParse(current, out var running)
            || offered <= running)
            return UpdateDecision.NoUpdate;
        return new UpdateDecision(
            skipped.IsSkipped(manifest.Version) ? UpdateAvailability.Skipped : UpdateAvailability.Available,
            manifest.Version, manifest.Url, manifest.Notes);
    }
}

/// <summary>
/// Baixa o <c>version.json</c> e a assinatura destacada (<c>version.json.sig</c>, Base64) e só aceita
/// o manifesto que <see cref="ManifestVerifier"/> confirma com a chave embutida; null caso contrário.
/// </summary>
public sealed class UpdateFetcher(HttpClient http, string manifestUrl)
{
    public async Task<UpdateManifest?> FetchAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var manifest = await http.GetByteArrayAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            var signature = await http.GetStringAsync(manifestUrl + ".sig", cancellationToken).ConfigureAwait(false);
            if (!ManifestVerifier.Verify(manifest, signature)) return null;
            var parsed = JsonSerializer.Deserialize<UpdateManifest>(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return string.IsNullOrWhiteSpace(parsed?.Version) || string.IsNullOrWhiteSpace(parsed.Url) ? null : parsed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>Resultado da instalação: sucesso, ou o motivo da falha.</summary>
public sealed record Result(bool Success, string? Reason = null);

/// <summary>Baixa o instalador da decisão para um arquivo temporário e o inicia.</summary>
public sealed class UpdateInstaller(HttpClient http)
{
    public async Task<Result> InstallAsync(UpdateDecision decision, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(decision);
        if (!decision.HasUpdate || string.IsNullOrWhiteSpace(decision.Url))
            return new Result(false, "Nenhuma atualização para instalar.");
        try
        {
            var name = Path.GetFileName(new Uri(decision.Url).LocalPath);
            var path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? "BribeToSetup.exe" : name);
            await using (var target = File.Create(path))
            await using (var source = await http.GetStreamAsync(decision.Url, cancellationToken).ConfigureAwait(false))
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return new Result(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new Result(false, $"Não foi possível baixar ou iniciar a atualização: {ex.Message}");
        }
    }
}
