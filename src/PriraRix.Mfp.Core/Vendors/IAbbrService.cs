using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core.Vendors;

/// <summary>
/// 주소록(Address Book) 타입별 자격증명 엔트리 CRUD.
///
/// 동일 이름이 여러 건 존재할 수 있으므로 항목은 이름이 아닌 단축번호(<c>abbrNo</c>)로 식별한다.
/// </summary>
public interface IAbbrService
{
    Vendor Vendor { get; }

    /// <summary>현재 등록된 모든 항목을 읽는다.</summary>
    Task<List<AbbrEntry>> ListAllAsync(CancellationToken ct = default);

    /// <summary>단일 항목을 abbr_no로 조회한다.</summary>
    Task<AbbrEntry> GetAsync(int abbrNo, CancellationToken ct = default);

    /// <summary>FTP 타입을 생성하고, 장비 응답을 바이트·텍스트로 반환한다.</summary>
    Task<(byte[] ResponseBytes, string ResponseText)> CreateFtpAsync(FtpInput input,
                                                                     CancellationToken ct = default);

    /// <summary>FTP 타입을 수정한다.</summary>
    Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(int abbrNo,
                                                                     FtpInput input,
                                                                     CancellationToken ct = default);

    /// <summary>WebDAV 타입을 생성한다.</summary>
    Task<(byte[] ResponseBytes, string ResponseText)> CreateWebDavAsync(WebDavInput input,
                                                                        CancellationToken ct = default);

    /// <summary>WebDAV 타입을 수정한다.</summary>
    Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(int abbrNo,
                                                                        WebDavInput input,
                                                                        CancellationToken ct = default);

    /// <summary>단축번호로 항목을 삭제한다. 타입(FTP/WebDAV)에 관계없이 동일.</summary>
    /// <param name="abbrNo">단축번호</param>
    /// <param name="addressKind">"Public" 또는 "Personal".</param>
    /// <param name="favorite">즐겨찾기 번호. 즐겨찾기 항목 삭제 시 동시 제거용.</param>
    Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(int abbrNo,
                                                                  string addressKind = "Public",
                                                                  string favorite = "",
                                                                  CancellationToken ct = default);

    /// <summary>
    /// 엔트리 모델 전체를 받는 오버로드.
    /// 엔트리에서 필드를 꺼내야 할 필요가 없는 호출자용 편의 오버로드.
    /// </summary>
    Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(AbbrEntry entry,
                                                                  CancellationToken ct = default);

    /// <summary>FTP 수정 — 조회 시점의 전체 엔트리를 그대로 넘길 수 있는 오버로드.</summary>
    Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(AbbrEntry entry,
                                                                     FtpInput input,
                                                                     CancellationToken ct = default);

    /// <summary>WebDAV 수정 — 조회 시점의 전체 엔트리 오버로드.</summary>
    Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(AbbrEntry entry,
                                                                        WebDavInput input,
                                                                        CancellationToken ct = default);

    /// <summary>
    /// 이름으로 엔트리를 조회한다. 여러 건이 일치할 수 있으며, 호출자는 결과를
    /// 순회해 대상 항목을 판단해야 한다.
    /// 기본 구현은 <see cref="ListAllAsync"/>에 위임한다.
    /// </summary>
    async Task<List<AbbrEntry>> FindByNameAsync(string name,
                                                CancellationToken ct = default)
    {
        // Each call reads the whole address book. Implementations can replace this default
        // interface method with a narrower device query.
        var all = await ListAllAsync(ct).ConfigureAwait(false);
        // A null name throws here, but only after the full list has already been read. A
        // whitespace-only name trims to empty and matches entries whose names are empty or all
        // whitespace.
        var needle = name.Trim();
        // Matching is ordinal and case-sensitive, with both sides trimmed, so " Scan " matches
        // "Scan" but not "scan". Entries with a null Name never match. Every duplicate is returned
        // in the order ListAllAsync gave it, and no match yields an empty list rather than null.
        return all
            .Where(e => string.Equals(e.Name?.Trim(), needle, StringComparison.Ordinal))
            .ToList();
    }
}
