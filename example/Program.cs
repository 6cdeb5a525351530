using System;
using System.IO;
using NORSANEX.Manifests;

// Standardizes a folder of original manifests into a storage folder and prints what it did.
// Usage: dotnet run --project example -- <originals folder> <storage folder>
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: ManifestExample <originals folder> <storage folder>");
    return 2;
}

// The constructor takes the storage root first and the originals folder second, the reverse of the
// command-line order. Both paths are made absolute because a Uri cannot be built from a relative
// file path.
using var repository = new LocalManifestRepository(new Uri(Path.GetFullPath(args[1])), new Uri(Path.GetFullPath(args[0])));
repository.CheckForUpdatesAndUpdate();

// LastResults can be null, so an empty list stands in for it and the loop simply prints nothing.
foreach (var result in repository.Status.LastResults ?? new())
{
    Console.WriteLine($"{result.Value.Domain}: {result.Value.Status} {result.Value.ModificationString}");
}

foreach (var exception in repository.Status.Exceptions)
{
    Console.WriteLine($"exception: {exception.GetType().Name} {exception.Message}");
}

foreach (var manifest in repository.EnumerateStandardizedManifests())
{
    Console.WriteLine($"standardized: {manifest.LocalPath}");
}

return 0;
