using System.Text.Json.Nodes;
using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core;

public sealed partial class AbbrService
{
    /// <summary>
    /// 주소록 한 구간(start 는 1부터)을 AppReqGetAbbr 로 읽는다. 응답의 MFP.Token 이 이후
    /// scan.cgi 요청의 h_token 이 된다. 장비가 JSON API 대신 HTML 을 내주면 abbr.xml 전체를
    /// 읽어 같은 구간만 잘라 돌려준다(토큰 없음).
    /// </summary>
    private async Task<(string Token, List<AbbrEntry> Entries)> FetchChunkAsync(int start, int length, CancellationToken ct)
    {
        var payload = new JsonObject
        {
            ["AbbrListCondition"] = new JsonObject
            {
                ["SearchKey"] = "None",
                ["ObtainCondition"] = new JsonObject
                {
                    ["Type"] = "OffsetList",
                    ["OffsetRange"] = new JsonObject { ["Start"] = start, ["Length"] = length },
                },
            },
        };
        JsonNode root;
        try
        {
            root = await _client.PostJsonAsync(ListPath, payload, ct);
        }
        catch (MfpException ex) when (ex.Message.StartsWith(MfpClient.HtmlInsteadOfJson, StringComparison.Ordinal))
        {
            var (token, all) = await FetchWholeBookXmlAsync(ct);
            return (token, all.Skip(start - 1).Take(length).ToList());
        }
        return (root["MFP"]?["Token"]?.ToString() ?? "", ParseEntries(root["MFP"]?["AbbrList"]?["Abbr"]));
    }
}
