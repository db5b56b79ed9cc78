namespace GoToResX.Core
{
    /// <summary>
    /// What <see cref="ResxLocator.Locate"/> found: the <c>.resx</c> to open, if any, the
    /// type it was looked up for, and the resource name that was expected.
    /// </summary>
    public sealed class ResxLocation
    {
        public ResxLocation(string resxPath, string typeName, string expectedName, string note)
        {
            ResxPath = resxPath;
            TypeName = typeName;
            ExpectedName = expectedName;
            Note = note;
        }

        /// <summary>
        /// The <c>.resx</c> to open; null when none was found or several could be meant.
        /// </summary>
        public string ResxPath { get; }

        /// <summary>
        /// The localizer's type, or the generated resource class, with its namespace.
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// The manifest resource name looked for, kept even when no file has it, so the caller
        /// can show what was looked for.
        /// </summary>
        public string ExpectedName { get; }

        /// <summary>
        /// Why no file could be chosen, such as the several resource classes a usage could be;
        /// otherwise null.
        /// </summary>
        public string Note { get; }
    }
}
