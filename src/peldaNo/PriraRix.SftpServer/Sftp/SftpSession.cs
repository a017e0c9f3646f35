using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace PriraRix.SftpServer.Sftp;

/// <summary>
/// SFTP v3 서브시스템(draft-ietf-secsh-filexfer-02) — 채널 하나분. 클라이언트가 보는 "/" 는 사용자 홈이고
/// 어떤 경로도 홈 밖으로 나갈 수 없다. 읽기 전용 사용자의 쓰기·삭제·이름 변경은 PERMISSION_DENIED.
/// </summary>
internal sealed class SftpSession
{
    // 패킷 종류
    private const byte FxpInit = 1, FxpVersion = 2, FxpOpen = 3, FxpClose = 4, FxpRead = 5, FxpWrite = 6, FxpLstat = 7,
        FxpFstat = 8, FxpSetstat = 9, FxpFsetstat = 10, FxpOpendir = 11, FxpReaddir = 12, FxpRemove = 13, FxpMkdir = 14,
        FxpRmdir = 15, FxpRealpath = 16, FxpStat = 17, FxpRename = 18,
        FxpStatus = 101, FxpHandle = 102, FxpData = 103, FxpName = 104, FxpAttrs = 105;
    // 상태 코드
    private const uint FxOk = 0, FxEof = 1, FxNoSuchFile = 2, FxPermissionDenied = 3, FxFailure = 4, FxBadMessage = 5, FxOpUnsupported = 8;
    // 열기 플래그, 속성 플래그
    private const uint PflagRead = 1, PflagWrite = 2, PflagAppend = 4, PflagCreat = 8, PflagTrunc = 0x10, PflagExcl = 0x20;
    private const uint AttrSize = 1, AttrUidGid = 2, AttrPermissions = 4, AttrAcModTime = 8;
    private const int MaxPacket = 1024 * 1024 + 1024, MaxRead = 256 * 1024, DirBatch = 100;

    private readonly Stream _stream;
    private readonly string _home;
    private readonly bool _readOnly;
    private readonly string? _legacyFolder;
    private readonly ILogger _logger;
    // 열린 핸들: FileStream(파일) 또는 IEnumerator<FileSystemInfo>(디렉터리)
    private readonly Dictionary<string, object> _handles = new();
    private uint _nextHandle;

    public SftpSession(Stream stream, string home, bool readOnly, string? legacyFolder, ILogger logger)
    {
        _stream = stream;
        _home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(home));
        _readOnly = readOnly;
        _legacyFolder = legacyFolder;
        _logger = logger;
    }

    /// <summary>채널이 닫힐 때까지 요청을 하나씩 읽어 처리하고 응답한다.</summary>
    public async Task RunAsync()
    {
        var header = new byte[4];
        try
        {
            while (await _stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false).ConfigureAwait(false) == 4)
            {
                var length = BinaryPrimitives.ReadUInt32BigEndian(header);
                if (length == 0 || length > MaxPacket) break; // 규격 밖 패킷 — 세션 종료
                var body = new byte[length];
                await _stream.ReadExactlyAsync(body).ConfigureAwait(false);
                await _stream.WriteAsync(Process(new Reader(body))).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SFTP 채널 종료");
        }
        finally
        {
            foreach (var handle in _handles.Values) (handle as IDisposable)?.Dispose();
            _handles.Clear();
            await _stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private byte[] Process(Reader r)
    {
        var type = r.Byte();
        if (type == FxpInit) return new Writer(FxpVersion).U32(3).ToPacket(); // 확장 없음
        var id = r.U32();
        try
        {
            return type switch
            {
                FxpOpen => Open(id, Local(r.Text()), r.U32()),
                FxpClose => Close(id, r.Text()),
                FxpRead => ReadFile(id, (FileStream)_handles[r.Text()], r.U64(), r.U32()),
                FxpWrite => WriteFile(id, (FileStream)_handles[r.Text()], r.U64(), r.Bytes()),
                FxpStat or FxpLstat => new Writer(FxpAttrs, id).Attrs(Info(Local(r.Text()))).ToPacket(),
                FxpFstat => new Writer(FxpAttrs, id).Attrs(Info(HandlePath(r.Text()))).ToPacket(),
                FxpSetstat => SetStat(id, Local(r.Text()), r),
                FxpFsetstat => SetStat(id, HandlePath(r.Text()), r),
                FxpOpendir => OpenDir(id, Local(r.Text())),
                FxpReaddir => ReadDir(id, (IEnumerator<FileSystemInfo>)_handles[r.Text()]),
                FxpRemove => Remove(id, Local(r.Text())),
                FxpMkdir => MakeDir(id, Local(r.Text())),
                FxpRmdir => RemoveDir(id, Local(r.Text())),
                FxpRealpath => RealPath(id, r.Text()),
                FxpRename => Rename(id, Local(r.Text()), Local(r.Text())),
                _ => Status(id, FxOpUnsupported, "지원하지 않는 요청"),
            };
        }
        catch (Exception ex)
        {
            var code = ex switch
            {
                FileNotFoundException or DirectoryNotFoundException => FxNoSuchFile,
                UnauthorizedAccessException => FxPermissionDenied,
                InvalidDataException => FxBadMessage,
                _ => FxFailure,
            };
            return Status(id, code, ex.Message);
        }
    }

    private byte[] Open(uint id, string full, uint pflags)
    {
        var write = (pflags & (PflagWrite | PflagAppend | PflagCreat | PflagTrunc)) != 0;
        if (write) EnsureWritable();
        var mode = (pflags & PflagExcl) != 0 ? FileMode.CreateNew
            : (pflags & PflagCreat) != 0 ? ((pflags & PflagTrunc) != 0 ? FileMode.Create : FileMode.OpenOrCreate)
            : (pflags & PflagTrunc) != 0 ? FileMode.Truncate : FileMode.Open;
        var access = !write ? FileAccess.Read : (pflags & PflagRead) != 0 ? FileAccess.ReadWrite : FileAccess.Write;
        return NewHandle(id, new FileStream(full, mode, access, FileShare.ReadWrite));
    }

    private byte[] Close(uint id, string handle)
    {
        if (!_handles.Remove(handle, out var target)) return Status(id, FxFailure, "잘못된 핸들");
        (target as IDisposable)?.Dispose();
        return Status(id, FxOk, "");
    }

    private static byte[] ReadFile(uint id, FileStream file, ulong offset, uint length)
    {
        var buffer = new byte[Math.Min(length, MaxRead)];
        file.Position = (long)offset;
        var read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return read == 0 ? Status(id, FxEof, "EOF") : new Writer(FxpData, id).Str(buffer.AsSpan(0, read)).ToPacket();
    }

    private static byte[] WriteFile(uint id, FileStream file, ulong offset, ReadOnlySpan<byte> data)
    {
        file.Position = (long)offset;
        file.Write(data);
        return Status(id, FxOk, "");
    }

    private byte[] SetStat(uint id, string full, Reader r)
    {
        EnsureWritable();
        var info = Info(full);
        var flags = r.U32();
        var size = (flags & AttrSize) != 0 ? (long)r.U64() : (long?)null;
        if ((flags & AttrUidGid) != 0) { r.U32(); r.U32(); } // 소유자 변경은 무시
        var permissions = (flags & AttrPermissions) != 0 ? r.U32() : (uint?)null;
        if (size is long length)
        {
            using var fs = new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            fs.SetLength(length);
        }
        if (permissions is uint p && !OperatingSystem.IsWindows()) File.SetUnixFileMode(full, (UnixFileMode)(p & 0xFFF));
        if ((flags & AttrAcModTime) != 0)
        {
            info.LastAccessTimeUtc = DateTimeOffset.FromUnixTimeSeconds(r.U32()).UtcDateTime;
            info.LastWriteTimeUtc = DateTimeOffset.FromUnixTimeSeconds(r.U32()).UtcDateTime;
        }
        return Status(id, FxOk, "");
    }

    private byte[] OpenDir(uint id, string full) =>
        Directory.Exists(full)
            ? NewHandle(id, new DirectoryInfo(full).EnumerateFileSystemInfos().GetEnumerator())
            : throw new DirectoryNotFoundException(full);

    /// <summary>한 번에 DirBatch 개씩 돌려주고, 다 보냈으면 EOF.</summary>
    private static byte[] ReadDir(uint id, IEnumerator<FileSystemInfo> entries)
    {
        var batch = new List<FileSystemInfo>();
        while (batch.Count < DirBatch && entries.MoveNext()) batch.Add(entries.Current);
        if (batch.Count == 0) return Status(id, FxEof, "EOF");
        var w = new Writer(FxpName, id).U32((uint)batch.Count);
        foreach (var item in batch) w.Str(item.Name).Str(LongName(item)).Attrs(item);
        return w.ToPacket();
    }

    private byte[] Remove(uint id, string full)
    {
        EnsureWritable();
        if (!File.Exists(full)) throw new FileNotFoundException(null, full);
        File.Delete(full);
        return Status(id, FxOk, "");
    }

    private byte[] MakeDir(uint id, string full)
    {
        EnsureWritable();
        if (File.Exists(full) || Directory.Exists(full)) return Status(id, FxFailure, "이미 있음");
        if (!Directory.Exists(Path.GetDirectoryName(full))) throw new DirectoryNotFoundException(full);
        Directory.CreateDirectory(full);
        return Status(id, FxOk, "");
    }

    private byte[] RemoveDir(uint id, string full)
    {
        EnsureWritable();
        if (full == _home) throw new UnauthorizedAccessException("홈 폴더는 지울 수 없습니다.");
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
        Directory.Delete(full); // 비어 있지 않으면 실패
        return Status(id, FxOk, "");
    }

    private byte[] Rename(uint id, string from, string to)
    {
        EnsureWritable();
        if (from == _home || to == _home) throw new UnauthorizedAccessException("홈 폴더는 옮길 수 없습니다.");
        if (File.Exists(to) || Directory.Exists(to)) return Status(id, FxFailure, "대상이 이미 있음");
        if (Directory.Exists(from)) Directory.Move(from, to);
        else if (File.Exists(from)) File.Move(from, to);
        else throw new FileNotFoundException(null, from);
        return Status(id, FxOk, "");
    }

    private byte[] RealPath(uint id, string path)
    {
        var resolved = Virtual(path);
        return new Writer(FxpName, id).U32(1).Str(resolved).Str(resolved).U32(0).ToPacket();
    }

    private byte[] NewHandle(uint id, object target)
    {
        var handle = (++_nextHandle).ToString(CultureInfo.InvariantCulture);
        _handles[handle] = target;
        return new Writer(FxpHandle, id).Str(handle).ToPacket();
    }

    private string HandlePath(string handle)
    {
        var file = (FileStream)_handles[handle];
        file.Flush();
        return file.Name;
    }

    private void EnsureWritable()
    {
        if (_readOnly) throw new UnauthorizedAccessException("읽기 전용 사용자입니다.");
    }

    /// <summary>클라이언트 경로 → 정규화된 가상 경로("/a/b"). ".." 는 "/"(홈) 위로 올라가지 못한다.</summary>
    private string Virtual(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part != ".") parts.Add(part);
        }
        // 구버전 프린터가 등록한 최상위 폴더 이름 — 대소문자만 다른 기존 폴더(기본 "cylarelScan")로 연결
        if (parts.Count > 0 && _legacyFolder is not null && parts[0].Equals(_legacyFolder, StringComparison.OrdinalIgnoreCase)
            && !Directory.Exists(Path.Combine(_home, parts[0])))
            parts[0] = Directory.EnumerateDirectories(_home).Select(Path.GetFileName)
                .FirstOrDefault(n => _legacyFolder.Equals(n, StringComparison.OrdinalIgnoreCase)) ?? parts[0];
        return "/" + string.Join('/', parts);
    }

    /// <summary>가상 경로 → 홈 아래 실제 경로. 홈 밖이면 PERMISSION_DENIED.</summary>
    private string Local(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(_home, Virtual(path).TrimStart('/'))));
        if (full != _home && !full.StartsWith(_home + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("홈 폴더 밖 경로입니다.");
        return full;
    }

    private static FileSystemInfo Info(string full) =>
        File.Exists(full) ? new FileInfo(full)
        : Directory.Exists(full) ? new DirectoryInfo(full)
        : throw new FileNotFoundException(null, full);

    private static uint Mode(FileSystemInfo item) =>
        (item is DirectoryInfo ? 0x4000u : 0x8000u) // S_IFDIR / S_IFREG
        | (OperatingSystem.IsWindows() ? (item is DirectoryInfo ? 0x1EDu : 0x1A4u) : (uint)item.UnixFileMode);

    /// <summary>ls -l 모양의 표시용 이름(클라이언트의 ls -l 출력).</summary>
    private static string LongName(FileSystemInfo item)
    {
        var mode = Mode(item);
        var bits = new string(Enumerable.Range(0, 9).Select(b => (mode & (1u << (8 - b))) != 0 ? "rwx"[b % 3] : '-').ToArray());
        var size = (item as FileInfo)?.Length ?? 0;
        var time = item.LastWriteTime.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture);
        return $"{(item is DirectoryInfo ? 'd' : '-')}{bits}    1 user     user     {size,12} {time} {item.Name}";
    }

    private static byte[] Status(uint id, uint code, string message) =>
        new Writer(FxpStatus, id).U32(code).Str(message).Str("").ToPacket();

    private sealed class Reader(byte[] data)
    {
        private int _pos;
        public byte Byte() => Take(1)[0];
        public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
        public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
        public ReadOnlySpan<byte> Bytes() => Take(checked((int)U32()));
        public string Text() => Encoding.UTF8.GetString(Bytes());

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || _pos + count > data.Length) throw new InvalidDataException("패킷이 짧습니다.");
            _pos += count;
            return data.AsSpan(_pos - count, count);
        }
    }

    private sealed class Writer
    {
        private readonly MemoryStream _buffer = new();

        public Writer(byte type, uint? id = null)
        {
            _buffer.Write(stackalloc byte[4]); // 길이 자리
            _buffer.WriteByte(type);
            if (id is uint value) U32(value);
        }

        public Writer U32(uint value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, value);
            _buffer.Write(b);
            return this;
        }

        public Writer U64(ulong value)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(b, value);
            _buffer.Write(b);
            return this;
        }

        public Writer Str(ReadOnlySpan<byte> value)
        {
            U32((uint)value.Length);
            _buffer.Write(value);
            return this;
        }

        public Writer Str(string value) => Str(Encoding.UTF8.GetBytes(value));

        public Writer Attrs(FileSystemInfo item)
        {
            U32(AttrPermissions | AttrAcModTime | (item is FileInfo ? AttrSize : 0));
            if (item is FileInfo file) U64((ulong)file.Length);
            U32(Mode(item));
            U32((uint)new DateTimeOffset(item.LastAccessTimeUtc).ToUnixTimeSeconds());
            return U32((uint)new DateTimeOffset(item.LastWriteTimeUtc).ToUnixTimeSeconds());
        }

        public byte[] ToPacket()
        {
            var packet = _buffer.ToArray();
            BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)packet.Length - 4);
            return packet;
        }
    }
}
