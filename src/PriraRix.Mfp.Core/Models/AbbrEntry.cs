namespace PriraRix.Mfp.Core.Models;

/// <summary>
/// 주소록 항목 한 건. 세 벤더 빌더가 같은 12칸을 각자의 이름으로 채운다
/// (KM: 기본 생성자 / Lexmark·Cylarel: 아래 생성자).
/// </summary>
public sealed record AbbrEntry(int AbbrNo, string Name, string AddressKind, string SendMode,
    FtpDestination? Ftp, WebDavDestination? WebDav, string Other, string SearchKey, bool WellUse,
    string Furigana, string Language, string VendorGuid)
{
    /// <summary>Lexmark 단축키 행. 인수가 모두 이름 지정이므로 wfguid 를 맨 앞에 둔다(KM 생성자와 시그니처 구분).</summary>
    public AbbrEntry(string VendorGuid, int AbbrNo, string Name, string AddressKind, string FtpRegisterNo,
        FtpDestination? Ftp, WebDavDestination? WebDav, string Destination, string IndexWord, bool IsServerAuth,
        string Favorite, string AddressBookAttribute)
        : this(AbbrNo, Name, AddressKind, FtpRegisterNo, Ftp, WebDav, Destination, IndexWord, IsServerAuth,
            Favorite, AddressBookAttribute, VendorGuid) { }

    /// <summary>Cylarel 자사기 항목(11칸, wfguid 없음).</summary>
    public AbbrEntry(int AbbrNo, string Name, string TypeRaw, string ProcType, FtpDestination? Ftp,
        WebDavDestination? WebDav, string Address, string FctProcRaw, bool FctIsOfficial,
        string FctOfficialEmail, string EditTypeRaw)
        : this(AbbrNo, Name, TypeRaw, ProcType, Ftp, WebDav, Address, FctProcRaw, FctIsOfficial,
            FctOfficialEmail, EditTypeRaw, "") { }
}

/// <summary>주소록 한 페이지(ListAsync 결과).</summary>
public sealed record AbbrPage(List<AbbrEntry> Entries, int Offset, int Length, int Total);
