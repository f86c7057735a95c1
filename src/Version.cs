namespace LantaDor
{
    public static class Version
    {
        public static readonly System.Version StructuredVersion = new System.Version(2, 9, 0);

        /// <summary>The version as the server compares it: 2.9.0 gives 20900.</summary>
        public static readonly int IntVersion = StructuredVersion.Major * 10000 + StructuredVersion.Minor * 100 + StructuredVersion.Build;
    }
}
