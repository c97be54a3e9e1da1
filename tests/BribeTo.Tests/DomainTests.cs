/*
 * Checks DocumentModel's JSON parsing: which shapes it accepts, a round trip through its
 * serializer options, and how prose and truncated JSON are told apart and salvaged.
 */
using System.Text.Json;
using BribeTo.Domain.Documents;

namespace BribeTo.Tests;

public sealed class DocumentModelTests
{
    [Fact]
    public void TryParse_reads_array_object_and_fenced_forms()
    {
        // A bare top-level array is read as the block list.
        var draft = DocumentModel.TryParse("[{\"runs\":[{\"text\":\"Olá\",\"highlight\":\"yellow\"}]}]");
        Assert.Equal("yellow", draft!.Blocks[0].Runs![0].Highlight);

        // Code fences are stripped, and property names match regardless of case, as "Blocks"
        // shows.
        var fenced = DocumentModel.TryParse("```json\n{\"Blocks\":[{\"type\":\"list\",\"ordered\":true,\"items\":[[{\"text\":\"a\"}]]}],\"defaults\":{\"font\":\"Arial\"}}\n```");
        Assert.True(fenced!.Blocks[0].Ordered);
        Assert.Equal("Arial", fenced.Defaults!.Font);

        var back = DocumentModel.TryParse(JsonSerializer.Serialize(fenced, DocumentModel.JsonOptions));
        Assert.Equal("a", back!.Blocks[0].Items![0][0].Text);
    }

    [Fact]
    public void Plain_text_and_broken_json_are_not_models_but_keep_their_text()
    {
        Assert.Null(DocumentModel.TryParse("Relatório em texto"));
        Assert.False(DocumentModel.LooksLikeJson("Relatório"));
        // The JSON is cut off mid-object, so full parsing fails while LooksLikeJson still answers
        // yes.
        const string broken = "{\"blocks\":[{\"runs\":[{\"text\":\"Linha \\\"um\\\"\"},{\"text\":\"dois\"";
        Assert.True(DocumentModel.LooksLikeJson(broken));
        Assert.Null(DocumentModel.TryParse(broken));
        // Salvage joins the recovered run texts with newlines and unescapes the embedded quotes.
        Assert.Equal("Linha \"um\"\ndois", DocumentModel.SalvageText(broken));
    }
}
