/*
 * Loads ProgressWindow.exe from the test output folder and reads its embedded Progress.xaml as
 * plain XML. It checks that the root is a presentation-namespace Window with no x:Class, then that
 * each listed name sits on exactly one element of the expected type.
 */
using System.Reflection;
using System.Xml.Linq;
using Xunit;

public class LayoutTest
{
    static readonly XNamespace Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    // WPF does not run here, so the layout is read the way Main reads it and checked as XML.
    [Fact]
    public void LayoutHoldsEveryElementMainLooksUp()
    {
        var program = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ProgressWindow.exe"));
        using var stream = program.GetManifestResourceStream("Progress.xaml");
        // GetManifestResourceStream returns null when no resource has this name, so a renamed
        // resource fails here.
        Assert.NotNull(stream);
        var root = XDocument.Load(stream).Root!;
        Assert.Equal(Presentation + "Window", root.Name);
        Assert.Null(root.Attribute(Xaml + "Class"));

        var types = new Dictionary<string, string>
        {
            ["Heading"] = "TextBlock", ["Detail"] = "TextBlock", ["VersionTag"] = "TextBlock",
            ["InstallStep"] = "TextBlock", ["RestartStep"] = "TextBlock", ["Dismiss"] = "Button",
            ["Progress"] = "ProgressBar", ["Steps"] = "StackPanel",
        };
        foreach (var (name, type) in types)
        {
            // A name counts whether it is written as x:Name or as a plain Name attribute, and
            // Assert.Single fails on zero or duplicate matches.
            var element = Assert.Single(root.Descendants(),
                e => ((string?)e.Attribute(Xaml + "Name") ?? (string?)e.Attribute("Name")) == name);
            Assert.Equal(Presentation + type, element.Name);
        }
    }
}
