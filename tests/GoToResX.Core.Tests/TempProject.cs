using System;
using System.IO;

namespace GoToResX.Core.Tests
{
    /// <summary>
    /// A tiny Razor project in a fresh temporary folder, removed on dispose.
    /// </summary>
    internal sealed class TempProject : IDisposable
    {
        /// <summary>
        /// With a <paramref name="projectXml"/>, <c>Root.csproj</c> holds it; without one the
        /// folder is in no project.
        /// </summary>
        public TempProject(string projectXml = "<Project><PropertyGroup><RootNamespace>Root</RootNamespace></PropertyGroup></Project>")
        {
            Dir = Path.Combine(Path.GetTempPath(), "gotoresx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            if (projectXml != null) Write("Root.csproj", projectXml);
        }

        public string Dir { get; }

        /// <summary>
        /// Writes a file below the folder and returns its full path.
        /// </summary>
        public string Write(string relativePath, string text = "")
        {
            var path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes a generated resource class <c>Name</c> in namespace <c>ns</c>, with its resx.
        /// </summary>
        public void WriteResourceClass(string folder, string name, string ns)
        {
            Write(Path.Combine(folder, name + ".resx"));
            Write(Path.Combine(folder, name + ".Designer.cs"),
                  "// StronglyTypedResourceBuilder\nnamespace " + ns + " {\n    internal class " + name + " { }\n}\n");
        }

        /// <summary>
        /// Locates with <paramref name="caretLine"/> as the caret line of the written markup.
        /// </summary>
        public ResxLocation Locate(string razorPath, string razorText, string caretLine, int? caretColumn = null)
        {
            return ResxLocator.Locate(Write(razorPath, razorText), razorText, caretLine, caretColumn);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
