using PriraRix.Common.Printing;

namespace PriraRix.Tests.Common;

public class WindowsDriverPathTests
{
    [Fact]
    public void MirrorGivesEachNonAsciiNameItsOwnAsciiName()
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(work, "드라이버"));
        File.WriteAllText(Path.Combine(work, "드라이버", "printer.inf"), "inf");
        File.WriteAllText(Path.Combine(work, "드라이버", "한글.dll"), "dll");
        File.WriteAllText(Path.Combine(work, "설명.txt"), "txt");

        var inf = WindowsDriverPathHelper.MirrorTreeToAsciiPkg(work, Path.Combine(work, "드라이버", "printer.inf"));
        Assert.False(WindowsDriverPathHelper.ContainsNonAscii(inf));
        Assert.Equal("inf", File.ReadAllText(inf));
        var mirrored = Directory.GetFiles(Path.Combine(work, "_pkg"), "*", SearchOption.AllDirectories);
        Assert.Equal(new[] { "dll", "inf", "txt" }, mirrored.Select(File.ReadAllText).Order());
    }
}
