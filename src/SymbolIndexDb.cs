/*
 * Keeps the symbol index in a SQLite file: repositories, packages with their types and members,
 * and projects with their package references. The connection string is the only shared state. Each
 * public method opens its own connection through Open, builds parameterized commands with Command
 * and SetParameters, and disposes of them before returning. The constructor must run first,
 * because it creates the schema and turns on foreign keys, which the cascading deletes rely on.
 * The two writers that touch many rows, IndexPackage and UpsertProjectWithReferences, run a delete
 * followed by inserts inside one transaction, so the stored rows change all together or not at
 * all.
 */
using Microsoft.Data.Sqlite;

namespace EvraNix.CSharp.Services;

/// <summary>
/// The local SQLite symbol database: repositories, indexed packages with their types and members,
/// and projects with their package references. Each call opens its own connection, so the
/// indexers may call it from several threads at once.
/// </summary>
public class SymbolIndexDb
{
    // Package ids compare ignoring case, as NuGet ids do. Deleting a package or a project deletes
    // what hangs off it.
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS repositories (
            name TEXT PRIMARY KEY,
            remote_url TEXT,
            disk_path TEXT,
            readme_path TEXT
        );
        CREATE TABLE IF NOT EXISTS packages (
            id INTEGER PRIMARY KEY,
            package_id TEXT NOT NULL COLLATE NOCASE,
            version TEXT NOT NULL,
            readme TEXT,
            repository_name TEXT,
            UNIQUE (package_id, version)
        );
        CREATE TABLE IF NOT EXISTS types (
            id INTEGER PRIMARY KEY,
            package_row_id INTEGER NOT NULL REFERENCES packages(id) ON DELETE CASCADE,
            simple_name TEXT NOT NULL,
            full_name TEXT NOT NULL,
            namespace TEXT NOT NULL,
            kind TEXT NOT NULL,
            constraints TEXT,
            documentation TEXT,
            package_name TEXT,
            package_version TEXT,
            assembly_name TEXT,
            source_file TEXT,
            source_line INTEGER
        );
        CREATE INDEX IF NOT EXISTS ix_types_package ON types(package_row_id);
        CREATE TABLE IF NOT EXISTS members (
            id INTEGER PRIMARY KEY,
            type_id INTEGER NOT NULL REFERENCES types(id) ON DELETE CASCADE,
            name TEXT NOT NULL,
            kind TEXT NOT NULL,
            signature TEXT NOT NULL,
            return_type TEXT,
            is_static INTEGER NOT NULL,
            summary TEXT,
            parameters_doc TEXT,
            returns_doc TEXT,
            remarks_doc TEXT,
            example_doc TEXT,
            source_file TEXT,
            source_line INTEGER
        );
        CREATE INDEX IF NOT EXISTS ix_members_type ON members(type_id);
        CREATE TABLE IF NOT EXISTS projects (
            id INTEGER PRIMARY KEY,
            csproj_path TEXT NOT NULL UNIQUE,
            project_name TEXT NOT NULL,
            assembly_name TEXT,
            package_id TEXT COLLATE NOCASE,
            is_library INTEGER NOT NULL,
            repository_name TEXT,
            version TEXT
        );
        CREATE TABLE IF NOT EXISTS project_references (
            project_id INTEGER NOT NULL REFERENCES projects(id) ON DELETE CASCADE,
            package_name TEXT NOT NULL COLLATE NOCASE,
            version TEXT,
            is_direct INTEGER NOT NULL
        );
        """;

    /// <summary>
    /// Used by both IndexPackage and RemovePackage. Through the cascades in Schema, deleting a
    /// package row also deletes its types and, through them, their members. The package id is
    /// matched ignoring case because of COLLATE NOCASE, while the version must match exactly.
    /// </summary>
    private const string DeletePackage = "DELETE FROM packages WHERE package_id = $packageId AND version = $version";

    /// <summary>
    /// ReadProject reads these columns by ordinal 0 to 6, so the order here must match it. The
    /// version column is not selected, so ProjectRow has no version.
    /// </summary>
    private const string ProjectColumns =
        "id, csproj_path, project_name, assembly_name, package_id, is_library, repository_name";

    private readonly string _connectionString;

    public SymbolIndexDb(string databasePath)
    {
        // ForeignKeys = true turns on foreign key enforcement for every connection opened with
        // this string. Without it SQLite ignores REFERENCES, and deleting a package or project
        // would leave its types, members or references behind.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            ForeignKeys = true,
        }.ToString();

        // Running Schema on every construction is harmless because each statement uses IF NOT
        // EXISTS. A table that already exists is left as it is, so a changed column list is not
        // applied to an existing database file.
        using var connection = Open();
        Execute(connection, Schema);
    }

    public record RepositoryRow(string Name, string? RemoteUrl, string? DiskPath, string? ReadmePath);

    public record ProjectReferenceRow(string PackageName, string? Version, bool IsDirect);

    public record ProjectRow(
        long Id,
        string CsprojPath,
        string ProjectName,
        string? AssemblyName,
        string? PackageId,
        bool IsLibrary,
        string? RepositoryName);

    /// <summary>
    /// A new name inserts a row. An existing name overwrites all three other columns, and a null
    /// remoteUrl or readmePath stores NULL over the old value.
    /// </summary>
    public void UpsertRepository(string name, string? remoteUrl, string diskPath, string? readmePath)
    {
        using var connection = Open();
        Execute(connection, """
            INSERT INTO repositories (name, remote_url, disk_path, readme_path)
            VALUES ($name, $remoteUrl, $diskPath, $readmePath)
            ON CONFLICT (name) DO UPDATE SET
                remote_url = excluded.remote_url,
                disk_path = excluded.disk_path,
                readme_path = excluded.readme_path
            """,
            ("$name", name), ("$remoteUrl", remoteUrl), ("$diskPath", diskPath), ("$readmePath", readmePath));
    }

    /// <summary>
    /// Returns null when no row has that name. The name is a plain TEXT key with the default binary
    /// collation, so the lookup is case-sensitive, unlike package ids.
    /// </summary>
    public RepositoryRow? GetRepository(string name)
    {
        using var connection = Open();
        using var command = Command(connection,
            "SELECT name, remote_url, disk_path, readme_path FROM repositories WHERE name = $name",
            ("$name", name));
        return ReadAll(command, r => new RepositoryRow(r.GetString(0), GetNullableString(r, 1),
            GetNullableString(r, 2), GetNullableString(r, 3))).FirstOrDefault();
    }

    /// <summary>
    /// Stores a package with all its types and members in one transaction, replacing any stored
    /// row of the same id and version.
    /// </summary>
    public void IndexPackage(string packageId, string version, List<IndexedTypeInfo> types, string? readme,
        string? repositoryName = null)
    {
        using var connection = Open();
        // The delete and all the inserts commit together. If any insert throws, the transaction is
        // disposed without Commit and rolls back, so the previously stored rows for this id and
        // version stay intact.
        using var transaction = connection.BeginTransaction();

        // The delete comes first so that indexing the same id and version again replaces the old
        // rows; otherwise UNIQUE (package_id, version) would reject the insert. For example,
        // indexing Foo 1.0.0 twice leaves one package row, holding the types from the second call.
        Execute(connection, DeletePackage,
            ("$packageId", packageId), ("$version", version));

        using var insertPackage = Command(connection, """
            INSERT INTO packages (package_id, version, readme, repository_name)
            VALUES ($packageId, $version, $readme, $repositoryName)
            RETURNING id
            """,
            ("$packageId", packageId), ("$version", version), ("$readme", readme), ("$repositoryName", repositoryName));
        // RETURNING id yields the new row id as a 64-bit integer. It becomes the package_row_id of
        // every type inserted below.
        var packageRowId = (long)insertPackage.ExecuteScalar()!;

        // The commands are prepared once and run with new values for every type and member.
        using var insertType = Command(connection, """
            INSERT INTO types (package_row_id, simple_name, full_name, namespace, kind, constraints, documentation,
                package_name, package_version, assembly_name, source_file, source_line)
            VALUES ($packageRowId, $simpleName, $fullName, $namespace, $kind, $constraints, $documentation,
                $packageName, $packageVersion, $assemblyName, $sourceFile, $sourceLine)
            RETURNING id
            """);
        using var insertMember = Command(connection, """
            INSERT INTO members (type_id, name, kind, signature, return_type, is_static, summary, parameters_doc,
                returns_doc, remarks_doc, example_doc, source_file, source_line)
            VALUES ($typeId, $name, $kind, $signature, $returnType, $isStatic, $summary, $parametersDoc,
                $returnsDoc, $remarksDoc, $exampleDoc, $sourceFile, $sourceLine)
            """);

        foreach (var type in types)
        {
            // SetParameters clears the previous type's parameters before adding these, so the one
            // command is reused without its parameters building up.
            SetParameters(insertType,
                ("$packageRowId", packageRowId), ("$simpleName", type.SimpleName), ("$fullName", type.FullName),
                ("$namespace", type.Namespace), ("$kind", type.Kind), ("$constraints", type.Constraints),
                ("$documentation", type.Documentation), ("$packageName", type.PackageName),
                ("$packageVersion", type.PackageVersion), ("$assemblyName", type.AssemblyName),
                ("$sourceFile", type.SourceFile), ("$sourceLine", type.SourceLine));
            // The new type's id links each of its members through type_id.
            var typeId = (long)insertType.ExecuteScalar()!;

            foreach (var member in type.Members)
            {
                SetParameters(insertMember,
                    ("$typeId", typeId), ("$name", member.Name), ("$kind", member.Kind),
                    ("$signature", member.Signature), ("$returnType", member.ReturnType),
                    ("$isStatic", member.IsStatic), ("$summary", member.Summary),
                    ("$parametersDoc", member.ParametersDoc), ("$returnsDoc", member.ReturnsDoc),
                    ("$remarksDoc", member.RemarksDoc), ("$exampleDoc", member.ExampleDoc),
                    ("$sourceFile", member.SourceFile), ("$sourceLine", member.SourceLine));
                insertMember.ExecuteNonQuery();
            }
        }

        // Nothing is stored until this Commit.
        transaction.Commit();
    }

    public bool IsPackageIndexed(string packageId, string version)
    {
        using var connection = Open();
        using var command = Command(connection,
            "SELECT EXISTS (SELECT 1 FROM packages WHERE package_id = $packageId AND version = $version)",
            ("$packageId", packageId), ("$version", version));
        // EXISTS returns 0 or 1 as an integer, so any nonzero value means the package is stored.
        return (long)command.ExecuteScalar()! != 0;
    }

    /// <summary>The stored versions of a package, oldest first, so the last one is the latest.</summary>
    public List<string> GetPackageVersions(string packageId)
    {
        using var connection = Open();
        // package_id compares ignoring case, so "Foo" and "foo" return the same versions.
        using var command = Command(connection, "SELECT version FROM packages WHERE package_id = $packageId",
            ("$packageId", packageId));
        var versions = ReadAll(command, r => r.GetString(0));
        // The sort is done here rather than in SQL because text order would put "10.0.0" before
        // "9.0.0". The comparer gives the oldest-first order that the summary promises.
        versions.Sort(PackageVersionComparer.Instance);
        return versions;
    }

    public void RemovePackage(string packageId, string version)
    {
        using var connection = Open();
        // Removing a package that is not stored deletes zero rows and does not throw.
        Execute(connection, DeletePackage,
            ("$packageId", packageId), ("$version", version));
    }

    public List<(string PackageId, string Version, int TypeCount)> ListPackages()
    {
        using var connection = Open();
        // The subquery counts each package's types and gives 0 for a package with none. Within one
        // package id, the rows are ordered by row id, which is insertion order. Because
        // IndexPackage deletes and reinserts, a version that is indexed again moves to the end.
        using var command = Command(connection, """
            SELECT p.package_id, p.version, (SELECT COUNT(*) FROM types t WHERE t.package_row_id = p.id)
            FROM packages p
            ORDER BY p.package_id, p.id
            """);
        return ReadAll(command, r => (r.GetString(0), r.GetString(1), r.GetInt32(2)));
    }

    public string? GetPackageRepository(string packageId, string version)
    {
        using var connection = Open();
        using var command = Command(connection,
            "SELECT repository_name FROM packages WHERE package_id = $packageId AND version = $version",
            ("$packageId", packageId), ("$version", version));
        // "as string" gives null both when no row matches and when the row's repository_name is
        // NULL.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Inserts or updates the project keyed by its csproj path and replaces its references with
    /// the given list.
    /// </summary>
    public void UpsertProjectWithReferences(string csprojPath, string projectName, string? assemblyName,
        string? packageId, bool isLibrary, string? repositoryName, List<ProjectReferenceRow> references,
        string? version = null)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        // The conflict on the UNIQUE csproj_path turns the insert into an update. RETURNING id
        // then yields the existing row's id, so the project keeps its id across upserts.
        using var upsert = Command(connection, """
            INSERT INTO projects (csproj_path, project_name, assembly_name, package_id, is_library, repository_name, version)
            VALUES ($csprojPath, $projectName, $assemblyName, $packageId, $isLibrary, $repositoryName, $version)
            ON CONFLICT (csproj_path) DO UPDATE SET
                project_name = excluded.project_name,
                assembly_name = excluded.assembly_name,
                package_id = excluded.package_id,
                is_library = excluded.is_library,
                repository_name = excluded.repository_name,
                version = excluded.version
            RETURNING id
            """,
            ("$csprojPath", csprojPath), ("$projectName", projectName), ("$assemblyName", assemblyName),
            ("$packageId", packageId), ("$isLibrary", isLibrary), ("$repositoryName", repositoryName),
            ("$version", version));
        var projectId = (long)upsert.ExecuteScalar()!;

        // All old references are removed before the new list is inserted. An empty list therefore
        // leaves the project with no references.
        Execute(connection, "DELETE FROM project_references WHERE project_id = $projectId", ("$projectId", projectId));

        using var insertReference = Command(connection, """
            INSERT INTO project_references (project_id, package_name, version, is_direct)
            VALUES ($projectId, $packageName, $version, $isDirect)
            """);
        // project_references has no unique constraint, so duplicates in the list are stored as
        // given.
        foreach (var reference in references)
        {
            SetParameters(insertReference, ("$projectId", projectId), ("$packageName", reference.PackageName),
                ("$version", reference.Version), ("$isDirect", reference.IsDirect));
            insertReference.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public List<ProjectRow> ListProjects()
    {
        using var connection = Open();
        // Ordering by id is insertion order, and an upsert of a known csproj path keeps its place.
        using var command = Command(connection, $"SELECT {ProjectColumns} FROM projects ORDER BY id");
        return ReadAll(command, ReadProject);
    }

    public ProjectRow? GetProjectById(long id)
    {
        using var connection = Open();
        using var command = Command(connection, $"SELECT {ProjectColumns} FROM projects WHERE id = $id", ("$id", id));
        return ReadAll(command, ReadProject).FirstOrDefault();
    }

    /// <summary>
    /// is_library is stored as an integer, so any nonzero value reads as true.
    /// </summary>
    private static ProjectRow ReadProject(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), GetNullableString(r, 3), GetNullableString(r, 4),
        r.GetInt64(5) != 0, GetNullableString(r, 6));

    /// <summary>
    /// The caller owns the returned connection and must dispose of it. Each call gets a new one, so
    /// no connection is shared between threads.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        // Commands join the connection's open transaction, if any.
        var command = connection.CreateCommand();
        // The statement runs against the connection's open transaction, if there is one.
        command.CommandText = sql;
        SetParameters(command, parameters);
        return command;
    }

    private static void Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    private static void SetParameters(SqliteCommand command, params (string Name, object? Value)[] parameters)
    {
        // Clearing first lets IndexPackage and UpsertProjectWithReferences reuse one command for
        // many rows with fresh values.
        command.Parameters.Clear();
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    private static List<T> ReadAll<T>(SqliteCommand command, Func<SqliteDataReader, T> read)
    {
        // All rows are read before returning, so the reader, command and connection can be
        // disposed of before the caller uses the list.
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(read(reader));
        return rows;
    }

    private static string? GetNullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
