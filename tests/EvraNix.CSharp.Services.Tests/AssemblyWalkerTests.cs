/*
 * Compiles a small source text in memory with Roslyn and checks what AssemblyWalker.Walk extracts
 * from the resulting assembly. The test covers which types and members it keeps, their kinds,
 * signatures and generic constraints, the flattening of XML docs to text, and the source
 * locations.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace EvraNix.CSharp.Services.Tests;

public class AssemblyWalkerTests
{
    private const string Source = """
        using System;
        namespace Shapes
        {
            /// <summary>A <see cref="Box{T}"/>   of <typeparamref name="T"/>, see <c>Open</c>.</summary>
            public class Box<T> where T : class, IDisposable, new()
            {
                /// <summary>Makes one.</summary>
                /// <param name="size">The <paramref name="size"/> in cm.</param>
                /// <param name="label">A label.</param>
                public Box(int size, string label) { }
                public const string Name = "box";
                public int Count { get; private set; }
                protected event EventHandler? Changed;
                internal void Hidden() { }
                protected internal void Shared() { }
                /// <returns>True when found.</returns>
                /// <remarks>Fast.</remarks>
                /// <example>Box.Find(1)</example>
                public static bool Find(int key) => false;
                public class Inner { public class Deeper { } }
            }
            public record Point(int X, int Y);
            public struct Size { }
            public interface IShape { }
            internal class Hidden { }
            namespace Drawing { public enum Color { Red } public delegate void Paint(); }
        }
        """;

    [Fact]
    public void Walk_RecordsPublicTypesWithKindsConstraintsMembersDocsAndLocations()
    {
        var tree = CSharpSyntaxTree.ParseText(Source, path: "Shapes.cs");
        // Only the core library is referenced, which is enough for IDisposable and EventHandler to
        // bind.
        var compilation = CSharpCompilation.Create("Shapes", [tree],
            [MetadataReference.CreateFromFile(typeof(object).Assembly.Location)],
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        var types = new AssemblyWalker().Walk(compilation.Assembly, "Shapes.Pkg", "1.0.0");

        // Hidden is internal and Deeper is nested two levels deep, and neither appears in the
        // list. A record reads as "record class".
        Assert.Equal(new[]
        {
            "Shapes.Box<T> class", "Shapes.Box<T>.Inner class", "Shapes.Point record class", "Shapes.Size struct",
            "Shapes.IShape interface", "Shapes.Drawing.Color enum", "Shapes.Drawing.Paint delegate",
        }, types.Select(t => $"{t.FullName} {t.Kind}"));
        var box = types[0];
        Assert.Equal(("Box<T>", "Shapes", "Shapes.Pkg", "1.0.0", "Shapes"), (box.SimpleName, box.Namespace, box.PackageName, box.PackageVersion, box.AssemblyName));
        Assert.Equal("where T : class, IDisposable, new()", box.Constraints);
        // The cref reads as its documentation id without the "T:" prefix, Shapes.Box`1. The run of
        // spaces before "of" collapses to one, and typeparamref and c read as their text.
        Assert.Equal("A Shapes.Box`1 of T, see Open.", box.Documentation);
        Assert.Equal(("Shapes.cs", 5), (box.SourceFile, box.SourceLine));
        // Hidden (internal) and Shared (protected internal) are left out, as is the nested class
        // Inner. The property's private setter is omitted from its signature.
        Assert.Equal(new[]
        {
            ".ctor constructor Box<T>.Box(int size, string label)",
            "Name constant string Name = box",
            "Count property int Count { get; }",
            "Changed event event EventHandler? Changed",
            "Find method bool Box<T>.Find(int key)",
        }, box.Members.Select(m => $"{m.Name} {m.Kind} {m.Signature}"));
        var ctor = box.Members[0];
        // The constructor's two param elements are joined as "name: text" lines, and the paramref
        // inside the first reads as the parameter's name.
        Assert.Equal(("Makes one.", "size: The size in cm.\nlabel: A label."), (ctor.Summary, ctor.ParametersDoc));
        var find = box.Members[4];
        Assert.Equal((true, "bool", "True when found.", "Fast.", "Box.Find(1)", 19),
            (find.IsStatic, find.ReturnType, find.ReturnsDoc, find.RemarksDoc, find.ExampleDoc, find.SourceLine));
        // Count has no doc comment, so its summary is null rather than empty.
        Assert.Null(box.Members[2].Summary);
    }
}
