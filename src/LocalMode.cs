namespace ObmeTia
{
    /// <summary>本机授权级别；权限对话框按 "0".."3" 保存。OCR 路径用 ReadWrite 读取图片所在文件夹，识别完成后以 Programmatic 收回用户授权。</summary>
    internal enum LocalMode { Off = 0, ReadOnly = 1, FolderWrite = 2, Full = 3, ReadWrite = FolderWrite, Programmatic = Off }
}
