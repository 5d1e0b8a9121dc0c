namespace IFighter.Launcher
{
    // 패치 파일 목록의 한 항목.
    public sealed class PatchFile
    {
        public string Path = "";
        public long Size;
        /// <summary>
        /// The file list records both the installed Size and the PackedSize.
        /// </summary>
        public long PackedSize;
        public string Sha256 = "";
    }
}
