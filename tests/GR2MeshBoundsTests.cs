/*
 * Tests GR2MeshBounds by sending Console output to a string and comparing it with the exact text
 * expected. Main is expected to print one block per mesh, in the mesh order of the file read, with
 * lines for max, min, center, radius and id followed by a bar line. In every case tested it ends
 * with finished, including when no path is given or the read fails. The sample .gr2 files come
 * from a data folder beside the test binaries.
 */
using System;
using System.IO;
using Xunit;

// One class, since every test captures Console output.
public class GR2MeshBoundsTests
{
    private const string Body = "max:3,4,2\nmin:-1,-2,-1\ncenter:1,1,0.5\nradius:3.6055512\nid:Body\n|\n";
    private const string Helmet = "max:0.5,0.5,0.5\nmin:-0.5,-0.5,-0.5\ncenter:0,0,0\nradius:0.8660254\nid:Helmet\n|\n";

    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>
    /// A new StringWriter is installed before each action, so the returned text holds only what
    /// that action printed.
    /// </summary>
    private static string Run(Action action)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        action();
        return output.ToString();
    }

    [Fact]
    public void MainPrintsEachMeshInFileOrderThenFinished()
    {
        // The Empty mesh, which has no vertices, is expected to print all-zero bounds instead of
        // being skipped.
        Assert.Equal(Body + Helmet + "max:0,0,0\nmin:0,0,0\ncenter:0,0,0\nradius:0\nid:Empty\n|\nfinished\n",
            Run(() => GR2MeshBounds.Main(new[] { Data("meshes64.gr2") })));
        // The file is only read, so another reader holding it open (or a read-only file) is no obstacle.
        using (File.OpenRead(Data("meshes32.gr2")))
            Assert.Equal(Helmet + Body + "finished\n", Run(() => GR2MeshBounds.Main(new[] { Data("meshes32.gr2") })));
    }

    [Fact]
    public void MainWithoutAGr2PathPrintsOnlyFinished()
    {
        Assert.Equal("finished\n", Run(() => GR2MeshBounds.Main(new string[0])));
        // "model.Gr2" is expected to be passed over as if no path were given, so only a lower-case
        // .gr2 ending counts. If the path were read, the missing file would print a failure line.
        Assert.Equal("finished\n", Run(() => GR2MeshBounds.Main(new[] { "model.Gr2" })));
    }

    [Fact]
    public void MainPrintsTheReadFailureThenFinished()
    {
        File.WriteAllText("not-a-model.gr2", "plain text");
        // The pattern allows exactly one non-empty line before finished, because . never matches a
        // line break.
        Assert.Matches("^.+\nfinished\n$", Run(() => GR2MeshBounds.Main(new[] { "not-a-model.gr2" })));
        Assert.Matches("^.+\nfinished\n$", Run(() => GR2MeshBounds.Main(new[] { Data("compressed64.gr2") })));
        // A file whose second mesh can't be read ("Position" misspelt) prints no block, not even the first mesh's.
        var corrupt = File.ReadAllBytes(Data("meshes64.gr2"));
        corrupt[744] = (byte)'p';
        File.WriteAllBytes("corrupt.gr2", corrupt);
        Assert.Matches("^.+\nfinished\n$", Run(() => GR2MeshBounds.Main(new[] { "corrupt.gr2" })));
    }

    [Fact]
    public void TestFileReportsTheModelAtItsFixedPath()
    {
        // The 64-bit sample is copied to the fixed path that TestFile loads, so this test can only
        // run where that drive exists. TestFile is expected to print min before max as bracketed
        // vectors, and only its first mesh's lines are checked.
        File.Copy(Data("meshes64.gr2"), @"A:\Melrefen\Documents\DDSTestFiles\outfit3refit.GR2", true);
        Assert.StartsWith("Testing...\nLoading GR2 to root.\nBody mesh has bounds:\nmin: (-1, -2, -1)\nmax: (3, 4, 2)\n"
            + "center: (1, 1, 0.5)\nradius: 3.6055512\n", Run(() => new GR2MeshBounds().TestFile()));
    }
}
