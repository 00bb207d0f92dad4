using LibGit2Sharp;
using Microsoft.Data.Sqlite;

namespace EvraNix.CSharp.Services.Tests;

/// <summary>A temporary folder for fixture projects, git repositories and the index database.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>The version the library itself restores, so fixtures need nothing new from NuGet.</summary>
    public const string Logging = "Microsoft.Extensions.Logging.Abstractions";
    public const string LoggingVersion = "10.0.15";
    public const string LoggingReference = $"""<PackageReference Include="{Logging}" Version="{LoggingVersion}" />""";

    public string Root { get; } = Directory.CreateTempSubdirectory("evranix-").FullName;

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Writes name/name.csproj with the given properties and items, and one source file.</summary>
    public string WriteProject(string name, string properties = "", string items = "", string source = "public class Widget { }")
    {
        Write(Path.Combine(name, "Types.cs"), $"namespace {name};\n{source}\n");
        return Write(Path.Combine(name, name + ".csproj"), $"""
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework>{properties}</PropertyGroup>
              <ItemGroup>{items}</ItemGroup>
            </Project>
            """);
    }

    public string DatabasePath => Path.Combine(Root, "index.db");

    /// <summary>Makes the folder a git repository with one commit of what it holds.</summary>
    public Repository InitRepository()
    {
        Repository.Init(Root);
        var repo = new Repository(Root);
        Commands.Stage(repo, "*");
        repo.Commit("init", Signature, Signature);
        return repo;
    }

    public static Signature Signature => new("Test", "test@example.invalid", DateTimeOffset.Now);

    /// <summary>Reads one query's rows from the database file, for what the index has no call to read.</summary>
    public List<string> Query(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "null" : reader.GetValue(i).ToString())));
        return rows;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
