using System.Globalization;
using PriraRix.Snmp.Models;
using PriraRix.Snmp.OidMapping;
using PriraRix.Snmp.Snmp;

namespace PriraRix.Snmp;

/// <summary>
/// 프린터 상태·토너·카운터 조회. hrDeviceDescr 로 모델을 알아내고(<see cref="SysNameNormalizer"/>),
/// 그 모델의 <see cref="OidMap"/> 을 <see cref="OidMapClient"/> 로 받아 각 필드의 OID 식을
/// <see cref="OidExpression"/> 으로 평가한다. 호출마다 자체 SnmpClient 를 쓰므로 여러 IP 를 동시에 조회해도 된다.
/// 프린터가 응답하지 않으면 <see cref="SnmpProtocolException"/>.
/// </summary>
public sealed class PrinterMonitor
{
    private readonly OidMapClient _oidMaps;

    public PrinterMonitor(OidMapClient oidMapClient) => _oidMaps = oidMapClient;

    /// <summary>SNMP 포트 (기본 161).</summary>
    public int Port { get; init; } = 161;

    public async Task<PrinterStatusInfo> GetStatusInfoAsync(string ip, CancellationToken ct = default)
    {
        var (snmp, map, oids) = await OpenAsync(ip, ct).ConfigureAwait(false);
        using (snmp)
        {
            var basic = await ReadBasicAsync(ip, snmp, map, oids, ct).ConfigureAwait(false);
            var copyAlert = await AlertAsync(oids.CopyErrorMsg, snmp, ct).ConfigureAwait(false);
            var scanAlert = await AlertAsync(oids.ScanErrorMsg, snmp, ct).ConfigureAwait(false);
            var faxAlert = await AlertAsync(oids.FaxErrorMsg, snmp, ct).ConfigureAwait(false);
            return new PrinterStatusInfo(basic,
                await StatusAsync(oids.CopyStatus, copyAlert, snmp, ct).ConfigureAwait(false),
                await StatusAsync(oids.ScanStatus, scanAlert, snmp, ct).ConfigureAwait(false),
                await StatusAsync(oids.FaxStatus, faxAlert, snmp, ct).ConfigureAwait(false),
                await AlertAsync(oids.PrintErrorMsg, snmp, ct).ConfigureAwait(false),
                copyAlert, scanAlert, faxAlert);
        }
    }

    public async Task<PrinterTonerInfo> GetTonerInfoAsync(string ip, CancellationToken ct = default)
    {
        var (snmp, map, oids) = await OpenAsync(ip, ct).ConfigureAwait(false);
        using (snmp)
        {
            var basic = await ReadBasicAsync(ip, snmp, map, oids, ct).ConfigureAwait(false);
            async Task<int> Toner(string expr) =>
                int.TryParse(await OidExpression.EvaluateAsync(expr, snmp, ct).ConfigureAwait(false), out var n) ? n : -1;
            return new PrinterTonerInfo(basic,
                await Toner(oids.TonerBlack).ConfigureAwait(false),
                await Toner(oids.TonerCyan).ConfigureAwait(false),
                await Toner(oids.TonerMagenta).ConfigureAwait(false),
                await Toner(oids.TonerYellow).ConfigureAwait(false));
        }
    }

    public async Task<PrinterCounterInfo> GetCounterInfoAsync(string ip, CancellationToken ct = default)
    {
        var (snmp, map, oids) = await OpenAsync(ip, ct).ConfigureAwait(false);
        using (snmp)
        {
            var basic = await ReadBasicAsync(ip, snmp, map, oids, ct).ConfigureAwait(false);
            async Task<int> N(string expr) => ToInt(await OidExpression.EvaluateAsync(expr, snmp, ct).ConfigureAwait(false));

            int copyBlack = await N(oids.CopyBlackCounter), copyFull = await N(oids.CopyFullColorCounter);
            int copySingle = await N(oids.CopySingleColorCounter), copyTwin = await N(oids.CopyTwinColorCounter);
            int printBlack = await N(oids.PrintBlackCounter), printFull = await N(oids.PrintFullColorCounter);
            int printSingle = await N(oids.PrintSingleColorCounter), printTwin = await N(oids.PrintTwinColorCounter);
            int largeCopyBlack = await N(oids.LargeCopyBlackCounter), largeCopyColor = await N(oids.LargeCopyColorCounter);
            int largePrintBlack = await N(oids.LargePrintBlackCounter), largePrintColor = await N(oids.LargePrintColorCounter);

            // 합계: 일반(출력+복사)과 대형, 흑백과 칼라(풀·단일·2도)
            int normalBlack = printBlack + copyBlack;
            int normalColor = printFull + printSingle + printTwin + copyFull + copySingle + copyTwin;
            int largeBlack = largePrintBlack + largeCopyBlack;
            int largeColor = largePrintColor + largeCopyColor;

            return new PrinterCounterInfo(basic,
                ColorCounter: normalColor + largeColor,
                BlackCounter: normalBlack + largeBlack,
                CopyTotalCounter: await N(oids.CopyTotalCounter),
                CopyBlackCounter: copyBlack,
                CopyFullColorCounter: copyFull,
                CopySingleColorCounter: copySingle,
                CopyTwinColorCounter: copyTwin,
                PrintTotalCounter: await N(oids.PrintTotalCounter),
                PrintBlackCounter: printBlack,
                PrintFullColorCounter: printFull,
                PrintSingleColorCounter: printSingle,
                PrintTwinColorCounter: printTwin,
                FaxTotalCounter: await N(oids.FaxTotalCounter),
                FaxBlackCounter: await N(oids.FaxBlackCounter),
                FaxSingleColorCounter: await N(oids.FaxSingleColorCounter),
                ScanTotalCounter: await N(oids.ScanTotalCounter),
                FaxSendTotalCounter: await N(oids.FaxSendTotalCounter),
                LargeCopyBlackCounter: largeCopyBlack,
                LargeCopyColorCounter: largeCopyColor,
                LargePrintBlackCounter: largePrintBlack,
                LargePrintColorCounter: largePrintColor,
                LargeScanCounter: await N(oids.LargeScanCounter),
                LargeBlackCounter: largeBlack,
                LargeColorCounter: largeColor,
                NormalBlackCounter: normalBlack,
                NormalColorCounter: normalColor,
                DuplexCounter: await N(oids.DuplexCounter),
                DuplexLargeCounter: await N(oids.DuplexLargeCounter));
        }
    }

    /// <summary>hrDeviceDescr → 모델명 → OidMap. 응답이 없으면 SnmpProtocolException.</summary>
    private async Task<(SnmpClient Snmp, OidMap Map, OidSet Oids)> OpenAsync(string ip, CancellationToken ct)
    {
        var snmp = new SnmpClient(ip, Port);
        try
        {
            var descr = await snmp.GetAsync(SnmpDiscovery.HrDeviceDescrOid, ct).ConfigureAwait(false);
            var model = SysNameNormalizer.Normalize(descr?.Value.AsString());
            if (model.Length == 0)
                throw new SnmpProtocolException($"{ip}: no answer to hrDeviceDescr ({SnmpDiscovery.HrDeviceDescrOid})");

            var map = await _oidMaps.GetAsync(model, ct: ct).ConfigureAwait(false);
            var oids = (map.Dimension == 1 ? map.Oid1D : map.Oid2D) ?? map.Oid2D ?? map.Oid1D
                       ?? throw new OidMapException($"OID map for '{model}' holds no OID set");
            return (snmp, map, oids);
        }
        catch
        {
            snmp.Dispose();
            throw;
        }
    }

    private static async Task<PrinterBasicInfo> ReadBasicAsync(
        string ip, SnmpClient snmp, OidMap map, OidSet oids, CancellationToken ct)
    {
        var printAlert = await AlertAsync(oids.PrintErrorMsg, snmp, ct).ConfigureAwait(false);
        return new PrinterBasicInfo(
            ip,
            await MacAsync(oids.Nic, snmp, ct).ConfigureAwait(false),
            await OidExpression.EvaluateAsync(map.SerialNumber, snmp, ct).ConfigureAwait(false),
            map.IsColorModel,
            ToFunction(map, await OidExpression.EvaluateAsync(oids.Function, snmp, ct).ConfigureAwait(false)),
            await StatusAsync(oids.PrintStatus, printAlert, snmp, ct).ConfigureAwait(false),
            ToInt(await OidExpression.EvaluateAsync(oids.TotalCounter, snmp, ct).ConfigureAwait(false)),
            map.ModelName,
            map.ModelType,
            map.Manufacturer);
    }

    /// <summary>
    /// 상태 워드: 장비가 주는 상태 값에 경고 문구의 RFC 3805 비트(<see cref="PrinterStatusBits.KmAlertMessageToState"/>)를 더한다.
    /// 맵에 OID 가 없으면 NoSupport, 값을 못 읽으면 -1 (조회 실패).
    /// </summary>
    private static async Task<long> StatusAsync(string expr, string? alert, SnmpClient snmp, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expr)) return PrinterStatusBits.NoSupport;
        var raw = await OidExpression.EvaluateAsync(expr, snmp, ct).ConfigureAwait(false);
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status)) return -1;
        return status | PrinterStatusBits.KmAlertMessageToState(alert ?? "");
    }

    /// <summary>경고 문구 — 설정되지 않았으면 null.</summary>
    private static async Task<string?> AlertAsync(string expr, SnmpClient snmp, CancellationToken ct)
    {
        var text = (await OidExpression.EvaluateAsync(expr, snmp, ct).ConfigureAwait(false)).Trim().TrimEnd('\0');
        return text.Length == 0 ? null : text;
    }

    /// <summary>NIC OID (ifPhysAddress) 의 6바이트를 "AA:BB:CC:DD:EE:FF" 로. 없으면 "".</summary>
    private static async Task<string> MacAsync(string oid, SnmpClient snmp, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(oid)) return "";
        try
        {
            var vb = await snmp.GetAsync(oid, ct).ConfigureAwait(false);
            return vb?.Value switch
            {
                SnmpOctetString { Value.Length: 6 } s => Convert.ToHexString(s.Value).Chunk(2)
                    .Select(c => new string(c)).Aggregate((a, b) => a + ":" + b),
                SnmpOctetString s => s.AsString(),
                _ => "",
            };
        }
        catch (SnmpProtocolException) { return ""; }
    }

    /// <summary>기능 값: KM 은 KmFunction 비트를 PrinterFunction 으로 옮기고, 그 밖은 값 그대로.
    /// 값이 없으면 맵으로 판단(출력 + 스캔 카운터가 있으면 스캔).</summary>
    private static PrinterFunction ToFunction(OidMap map, string raw)
    {
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return PrinterFunction.Printer | (map.IsScanModel ? PrinterFunction.Scanner : PrinterFunction.None);
        if (!string.Equals(map.Manufacturer, Manufacturers.Km, StringComparison.OrdinalIgnoreCase))
            return (PrinterFunction)value;

        var km = (KmFunction)value;
        var f = PrinterFunction.None;
        if (km.HasFlag(KmFunction.Printer)) f |= PrinterFunction.Printer;
        if (km.HasFlag(KmFunction.Copy)) f |= PrinterFunction.Copy;
        if (km.HasFlag(KmFunction.Scanner)) f |= PrinterFunction.Scanner;
        if ((km & (KmFunction.Fax | KmFunction.IFax | KmFunction.SipFax | KmFunction.IpFax)) != 0) f |= PrinterFunction.Fax;
        return f;
    }

    private static int ToInt(string s)
        => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? (int)Math.Clamp(n, int.MinValue, int.MaxValue) : 0;
}
