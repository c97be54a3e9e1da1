using System.Net.Http;
using BribeTo.AI;
using BribeTo.Core.Resilience;
using BribeTo.Domain;

namespace BribeTo.Tests;

public sealed class AIProviderTests
{
    private static AIProviderRegistry Registry(ListLogger? logger = null)
    {
        // The value is discarded; the property is only read.
        _ = StandInHost.Url;
        // The clock stays at the Unix epoch, so no elapsed time can change provider state during a
        // test. The 1 ms base delay keeps retried failures from slowing the suite.
        return new AIProviderRegistry(AIProviderRegistry.CreateSharedHttpClient(), new FixedClock(DateTimeOffset.UnixEpoch),
            new ResilienceOptions { BaseDelay = TimeSpan.FromMilliseconds(1) }, logger);
    }

    [Theory]
    [InlineData(AIProviderType.Claude)]
    [InlineData(AIProviderType.OpenAI)]
    [InlineData(AIProviderType.Gemini)]
    public async Task Each_provider_lists_models_and_streams_an_answer_with_usage(AIProviderType type)
    {
        var logger = new ListLogger();
        var provider = Registry(logger).Get(type);
        // Any non-empty list passes; the first model is then used for generation.
        var models = await provider.ListModelsAsync("chave-boa");
        Assert.NotEmpty(models);

        // The assertions below expect the answer text to contain both the system prompt and the
        // user prompt.
        var result = await provider.GenerateAsync("chave-boa", new GenerationRequest(models[0].Id, "Resuma o laudo.", "Obra: Edifício Sol\nData: 10/03/2026"));
        Assert.Contains("Resuma o laudo.", result.Text);
        Assert.Contains("Obra: Edifício Sol", result.Text);
        Assert.False(result.Truncated);
        // The usage must be present and report at least one completion token.
        Assert.True(result.Usage!.CompletionTokens > 0);
        // After exactly these two calls, listing and generating, the logger must hold two entries.
        Assert.Equal(2, logger.Entries.Count);
    }

    [Theory]
    [InlineData(AIProviderType.Claude)]
    [InlineData(AIProviderType.OpenAI)]
    [InlineData(AIProviderType.Gemini)]
    public async Task Web_search_answers_without_sources_and_limits_truncate(AIProviderType type)
    {
        var provider = Registry().Get(type);
        var model = (await provider.ListModelsAsync("k"))[0].Id;
        // With web search on, the answer must still contain the user text and carry null sources.
        var search = await provider.GenerateAsync("k", new GenerationRequest(model, "Verifique normas.", "NR-18", WebSearch: true));
        Assert.Contains("NR-18", search.Text);
        Assert.Null(search.Sources);

        // A three-token limit on a six-word input must be reported as truncated.
        var cut = await provider.GenerateAsync("k", new GenerationRequest(model, "Escreva.", "um dois três quatro cinco seis", MaxTokens: 3));
        Assert.True(cut.Truncated);
    }

    [Fact]
    public async Task Gemini_web_search_sends_the_images_temperature_and_thinking()
    {
        string? sent = null;
        // The real Gemini provider runs over a handler that records the request body, so no server
        // is involved.
        var provider = new BribeTo.AI.Providers.GeminiProvider(new HttpClient(new RecordingHandler(body => sent = body)));
        var request = new GenerationRequest("gemini-3-pro", "Verifique normas.", "NR-18", Temperature: 0.2,
            Parameters: new Dictionary<string, string> { ["thinking_level"] = "low" },
            Images: [new ImageInput("planta.png", "image/png", [1, 2, 3])], WebSearch: true);
        var result = await provider.GenerateAsync("k", request);

        Assert.Equal("ok", result.Text);
        Assert.Contains("\"inline_data\"", sent);
        Assert.Contains("Imagem: planta.png", sent);
        Assert.Contains("\"temperature\":0.2", sent);
        Assert.Contains("\"thinkingLevel\":\"low\"", sent);
        Assert.Contains("google_search", sent);
    }

    /// <summary>
    /// Captures the request body as a string and answers with one candidate whose single part is
    /// "ok", finished with STOP. That is why the Gemini test expects the text "ok".
    /// </summary>
    private sealed class RecordingHandler(Action<string> record) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            record(await request.Content!.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("""{"candidates":[{"content":{"parts":[{"text":"ok"}]},"finishReason":"STOP"}]}"""),
            };
        }
    }

    [Fact]
    public async Task Quota_key_is_classified_and_opens_the_circuit()
    {
        var provider = Registry().Get(AIProviderType.OpenAI);
        var request = new GenerationRequest("gpt-5", "s", "u");
        // The "sk-quota" key must fail with an HttpRequestException that classifies as a quota
        // fault.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => provider.GenerateAsync("sk-quota", request));
        Assert.Equal(ProviderFault.Quota, ProviderErrors.Classify(ProviderErrors.StatusCodeOf(error), error.Message));
        Assert.True(ProviderErrors.IsQuota(error));
        // Four more failures on the same provider make five in all. The sixth call must then be
        // refused by the open circuit without a request.
        for (var i = 0; i < 4; i++) await Assert.ThrowsAsync<HttpRequestException>(() => provider.GenerateAsync("sk-quota", request));
        await Assert.ThrowsAsync<CircuitOpenException>(() => provider.GenerateAsync("sk-quota", request));

        // A fresh registry is used here so the OpenAI circuit opened above has no effect. The
        // "invalid" key must classify as a credential fault.
        var invalid = await Assert.ThrowsAsync<HttpRequestException>(() => Registry().Get(AIProviderType.Claude).ListModelsAsync("invalid"));
        Assert.Equal(ProviderFault.Credential, ProviderErrors.Classify(ProviderErrors.StatusCodeOf(invalid), invalid.Message));
    }

    [Fact]
    public void Capabilities_follow_the_model_family()
    {
        var registry = Registry();
        // "claude-sonnet-4-6" must offer "effort", while "claude-3-5-sonnet" must offer
        // "temperature" and default "max_tokens" to 8192.
        var claude = registry.Get(AIProviderType.Claude).Capabilities([new ModelInfo("claude-sonnet-4-6", "Sonnet")]);
        Assert.Contains("effort", claude.SupportedParameters);
        var old = registry.Get(AIProviderType.Claude).Capabilities([new ModelInfo("claude-3-5-sonnet", "3.5")]);
        Assert.Contains("temperature", old.SupportedParameters);
        Assert.Equal("8192", old.DefaultValues!["max_tokens"]);
        var gemini = registry.Get(AIProviderType.Gemini).Capabilities([new ModelInfo("gemini-3-pro", "3")]);
        Assert.Contains("thinking_level", gemini.SupportedParameters);
    }
}
