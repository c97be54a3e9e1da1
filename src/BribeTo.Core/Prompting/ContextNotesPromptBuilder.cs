using BribeTo.Domain;

namespace BribeTo.Core.Prompting;

/// <summary>
/// Constrói os prompts das <b>notas de contexto vivo</b> da rotina —
/// os fatos estáveis que o app extrai de um documento confirmado e injeta nas próximas execuções.
/// Montado em .NET puro.
/// </summary>
public static class ContextNotesPromptBuilder
{
    /// <summary>Limite de palavras pedido ao modelo — mantém o bloco de contexto pequeno (só o incremento).</summary>
    public const int MaxWords = 200;

    private const string Fields =
        "Registre apenas fatos estáveis, decisões e padrões úteis para as próximas execuções " +
        "(ex.: estrutura recorrente, convenções adotadas, dados constantes do cliente/obra). " +
        "Seja factual e conciso; NÃO invente; não inclua dados sensíveis desnecessários.";

    /// <summary>Prompt de criação das notas a partir do <b>primeiro</b> documento confirmado.</summary>
    public static string BuildInitialPrompt(AIProviderType provider)
    {
        // MaxWords is interpolated into both prompts, so changing the constant changes the
        // requested limit everywhere; the model is only asked, and nothing here enforces it.
        var task = $"A partir do documento a seguir, escreva as notas de contexto deste trabalho recorrente em " +
                   $"até {MaxWords} palavras. {Fields}";
        return provider switch
        {
            AIProviderType.OpenAI => "<tarefa>\n" + task + "\n</tarefa>\n<saida>\nResponda APENAS com as notas.\n</saida>",
            AIProviderType.Gemini => "# Tarefa\n" + task + "\n\n# Saída\nResponda APENAS com as notas, em itens curtos.",
            _ => task + "\n\nUse apenas o conteúdo fornecido. Responda APENAS com as notas.",
        };
    }

    /// <summary>Prompt de <b>revisão</b>: funde as notas atuais com o que o novo documento
    /// confirmado acrescenta (incorpora o confirmado, funde duplicados, remove o que ficou obsoleto).</summary>
    public static string BuildDeltaPrompt(AIProviderType provider, string currentNotes)
    {
        // Null is rejected, but an empty string is allowed and yields an empty notes section.
        ArgumentNullException.ThrowIfNull(currentNotes);
        // The delta prompt asks to merge rather than rewrite, so the notes grow by increment and
        // stay within MaxWords instead of being rebuilt from each document.
        var task = $"Atualize as notas de contexto abaixo com o que o documento a seguir acrescenta: incorpore " +
                   $"fatos novos confirmados, substitua o que mudou, funda duplicados e remova obsoletos — NÃO " +
                   $"recomece do zero nem invente. Mantenha em até {MaxWords} palavras. {Fields}";
        return provider switch
        {
            AIProviderType.OpenAI => $"<tarefa>\n{task}\n</tarefa>\n<notas_atuais>\n{currentNotes}\n</notas_atuais>\n" +
                                     "<saida>\nResponda APENAS com as notas atualizadas.\n</saida>",
            AIProviderType.Gemini => $"# Tarefa\n{task}\n\n# Notas atuais\n{currentNotes}\n\n# Saída\n" +
                                       "Responda APENAS com as notas atualizadas.",
            _ => task + "\n\nNotas atuais:\n" + currentNotes + "\n\nUse apenas o conteúdo fornecido. Responda APENAS com as notas atualizadas.",
        };
    }
}
