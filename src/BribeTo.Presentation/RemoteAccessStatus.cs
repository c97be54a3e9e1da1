namespace BribeTo.Presentation;

/// <summary>Gravidade de um diagnóstico do acesso remoto mostrado ao usuário na tela de ativação.</summary>
public enum RemoteAccessSeverity
{
    /// <summary>Acesso remoto desligado no config — informação neutra, não é erro.</summary>
    Off,
    /// <summary>Registrado e respondendo — tudo certo.</summary>
    Active,
    /// <summary>Ligado, mas ainda sem pareamento/estado e sem erro — está gerando o QR.</summary>
    Activating,
    /// <summary>O serviço de fundo não está rodando — registrar é impossível até ele subir.</summary>
    ServiceDown,
    /// <summary>O serviço tentou registrar e o relay respondeu com erro (DNS, firewall, CA...).</summary>
    Error,
}

/// <param name="Severity">Como o painel deve colorir/ícone da mensagem.</param>
/// <param name="Message">Texto em português, voltado pro usuário final — nada de stack trace ou HTTP cru.</param>
public sealed record RemoteAccessStatusView(RemoteAccessSeverity Severity, string Message);

/// <summary>
/// Diagnóstico do acesso remoto pra tela de ativação, extraído por testabilidade (ferramenta rule
/// do projeto: toda regra de mapeamento estado→mensagem tem teste unitário, sem WebView2/Relay).
///
/// A confusão real que isso resolve: com o relay fora do ar, <c>State/config.json</c>
/// nunca chega a ser criado, e a tela mostrava o mesmo "aguardando o aplicativo..." do acesso legítimo
/// em construção — o usuário não tinha como saber que a falta de QR significava "seu PC não conseguiu
/// falar com o relay", nem qual o próximo passo.
/// </summary>
public static class RemoteAccessStatus
{
    /// <summary>
    /// Quanto tempo sem heartbeat o estado fica "velho" e o serviço é dado como parado.
    /// </summary>
    public static readonly System.TimeSpan HeartbeatStaleAfter = System.TimeSpan.FromSeconds(45);

    /// <param name="enabled">O que está gravado em config.json (o ponto de verdade do usuário).</param>
    /// <param name="hasState">State/config.json existe e tem DeviceId+WorkspaceId+PrivateKey preenchidos.</param>
    /// <param name="heartbeat">LastHeartbeatAt do estado, ou null se nunca registrou.</param>
    /// <param name="lastError">Último erro gravado pelo RelayClient, ou null/vazio se a última tentativa deu certo.</param>
    /// <param name="now">Injetado (em vez de DateTimeOffset.UtcNow) pra teste determinístico.</param>
    public static RemoteAccessStatusView Describe(
        bool enabled, bool hasState, System.DateTimeOffset? heartbeat, string? lastError, System.DateTimeOffset now)
    {
        // The config switch wins over everything else. When it is off, state, heartbeat and errors
        // are ignored.
        if (!enabled)
        {
            return new(RemoteAccessSeverity.Off,
                "Acesso remoto desligado. Ligue para acompanhar e disparar seus agentes pelo celular.");
        }

        // The heartbeat counts only if it is at most 45 s old and no more than 5 s ahead of now. A
        // heartbeat 40 s old is live, one 46 s old is stale, and one 10 s in the future is stale.
        // A null heartbeat is never live.
        var serviceActive = heartbeat is { } hb && (now - hb) <= HeartbeatStaleAfter && hb <= now.AddSeconds(5);

        // Complete state reports Active only while the heartbeat is live; with a stale heartbeat the
        // service is down and the next check says so.
        if (hasState && serviceActive)
        {
            return new(RemoteAccessSeverity.Active,
                "Ativo. Pareie o aplicativo de celular lendo o QR abaixo. " +
                "Só os agentes marcados como \"permitir acesso remoto\" aparecem no app.");
        }

        // Ranked above lastError, so a stopped service hides any error the relay returned earlier.
        if (!serviceActive)
        {
            return new(RemoteAccessSeverity.ServiceDown,
                "O serviço de segundo plano \"O Estagiário\" não está respondendo, então o computador " +
                "não consegue se registrar. Abra os Serviços do Windows (services.msc), confirme que o " +
                "serviço \"O Estagiário\" está em execução (inicie-o se preciso) e tente de novo.");
        }

        // Whitespace-only errors count as no error and fall through to Activating. The text is
        // trimmed before it is embedded in the message.
        if (!string.IsNullOrWhiteSpace(lastError))
        {
            return new(RemoteAccessSeverity.Error,
                "Não foi possível registrar este computador no relay: " + lastError.Trim() +
                " — verifique a conexão com a internet (e o firewall/antivírus para relay.example). " +
                "O serviço tenta de novo sozinho.");
        }

        return new(RemoteAccessSeverity.Activating,
            "Ativando… o serviço está registrando este computador no relay. Aguarde alguns segundos e clique em Atualizar.");
    }
}
