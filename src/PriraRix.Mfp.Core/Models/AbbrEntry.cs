namespace PriraRix.Mfp.Core.Models;

/// <summary>
/// 주소록 항목 한 건. 세 벤더 빌더가 같은 12칸을 채운다
/// (KM: 기본 생성자 / Lexmark·Cylarel: 아래 생성자, Other 칸은 각각 Destination·Address 로 받는다).
/// </summary>
public sealed record AbbrEntry(int AbbrNo, string Name, string AddressKind, string SendMode,
    FtpDestination? Ftp, WebDavDestination? WebDav, string Other, string SearchKey, bool WellUse,
    string Furigana, string Language, string VendorGuid)
{
    /// <summary>Lexmark 단축키 행. 인수가 모두 이름 지정이므로 wfguid 를 맨 앞에 둔다(KM 생성자와 시그니처 구분).</summary>
    public AbbrEntry(string VendorGuid, int AbbrNo, string Name, string AddressKind, string SendMode,
        FtpDestination? Ftp, WebDavDestination? WebDav, string Destination, string SearchKey, bool WellUse,
        string Furigana, string Language)
        : this(AbbrNo, Name, AddressKind, SendMode, Ftp, WebDav, Destination, SearchKey, WellUse,
            Furigana, Language, VendorGuid) { }

    /// <summary>Cylarel 자사기 항목(11칸, wfguid 없음).</summary>
    public AbbrEntry(int AbbrNo, string Name, string AddressKind, string SendMode, FtpDestination? Ftp,
        WebDavDestination? WebDav, string Address, string SearchKey, bool WellUse,
        string Furigana, string Language)
        : this(AbbrNo, Name, AddressKind, SendMode, Ftp, WebDav, Address, SearchKey, WellUse,
            Furigana, Language, "") { }
}

/// <summary>주소록 한 페이지(ListAsync 결과).</summary>
public sealed record AbbrPage(List<AbbrEntry> Entries, int Offset, int Length, int Total);
