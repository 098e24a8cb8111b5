using Ixveren.Mcp.Cartographer;
using Xunit;

namespace Ixveren.Mcp.Tests;

public class CartographerClientTests
{
    [Fact]
    public void StatusIsDerivedOrKeptAsSent()
    {
        Assert.Equal("FOUND", CartographerClient.ParseLocateResponse("{\"found\":true}", "q").Status);
        Assert.Equal("NOT_FOUND", CartographerClient.ParseLocateResponse("{\"found\":\"true\"}", "q").Status);
        Assert.Equal("AMBIGUOUS", CartographerClient.ParseLocateResponse(
            "{\"found\":true,\"status\":\"AMBIGUOUS\"}", "q").Status);
    }

    [Fact]
    public void CandidateWithoutBoxIsSkippedAndRanksKept()
    {
        LocateResult result = CartographerClient.ParseLocateResponse(
            "{\"found\":true,\"resolved_label\":\"Save\",\"top_matches\":[" +
            "{\"label\":\"a\",\"bbox\":{\"x\":1,\"y\":2,\"w\":3,\"h\":4},\"score\":0.9}," +
            "{\"label\":\"b\"}," +
            "{\"bbox\":{\"x\":2.5,\"y\":3.5,\"w\":2.6,\"h\":1}}]}", "save");

        Assert.Equal(new[] { 1, 3 }, result.Matches.Select(m => m.Rank));
        Assert.Equal(0.9, result.Matches[0].Confidence);
        Assert.Equal("Save", result.Matches[1].Label);
        Assert.Null(result.Matches[1].Confidence);
        Assert.Equal(new LocateBbox(2, 4, 3, 1), result.Matches[1].Bbox);
    }

    [Fact]
    public void ControlBoxBecomesTheOnlyCandidate()
    {
        LocateResult result = CartographerClient.ParseLocateResponse(
            "{\"found\":true,\"score\":0.7,\"bbox\":{\"x\":10,\"y\":20,\"w\":30,\"h\":40},\"top_matches\":[]}", "q");

        LocateMatch match = Assert.Single(result.Matches);
        Assert.Equal(new LocateMatch(1, "(unnamed)", new LocateBbox(10, 20, 30, 40), 0.7), match);
    }

    [Fact]
    public void PartialBoxIsNoBox()
    {
        LocateResult result = CartographerClient.ParseLocateResponse(
            "{\"found\":true,\"bbox\":{\"x\":10,\"y\":20,\"w\":30}}", "q");

        Assert.Null(result.Bbox);
        Assert.Empty(result.Matches);
    }

    [Fact]
    public void InvalidAndNonObjectJsonAreErrors()
    {
        Assert.Contains("invalid JSON", Assert.Throws<InvalidOperationException>(() =>
            CartographerClient.ParseLocateResponse("{not json", "q")).Message);
        Assert.Contains("non-object", Assert.Throws<InvalidOperationException>(() =>
            CartographerClient.ParseLocateResponse("[1]", "q")).Message);
    }

    [Fact]
    public void BaseUrlMustBeAbsoluteHttp()
    {
        Assert.Equal("http://127.0.0.1:9/locate", new CartographerClient(" \"http://127.0.0.1:9/\" ").LocateUrl);
        Assert.Throws<InvalidOperationException>(() => new CartographerClient("ftp://127.0.0.1/"));
        Assert.Throws<InvalidOperationException>(() => new CartographerClient("localhost:8000"));
    }
}
