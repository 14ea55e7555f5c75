// HidSharp パッケージの代役（MH-Device本体のないWindows以外の環境用）。
// 開いた後に NAME.reports へ追記された行（16進のバイト列）を、Read 1回につき1レポートとして返す。
// NAME.device が消えると（デバイスが抜かれると）Read は IOException になる。
namespace HidSharp;

public class HidStream
{
    private readonly string reportsFile;
    private long position;
    private bool closed;

    internal HidStream(string reportsFile)
    {
        this.reportsFile = reportsFile;
        position = File.Exists(reportsFile) ? new FileInfo(reportsFile).Length : 0;
    }

    public int ReadTimeout { get; set; } = 3000;

    // 次のレポートを待つ。ReadTimeout ミリ秒以内に来なければ TimeoutException
    public int Read(byte[] buffer, int offset, int count)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
        while (!closed)
        {
            if (!File.Exists(Path.ChangeExtension(reportsFile, ".device")))
            {
                throw new IOException("デバイスが取り外されました");
            }
            var line = NextLine();
            if (line != null)
            {
                var bytes = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int length = Math.Min(count, bytes.Length);
                for (int i = 0; i < length; i++)
                {
                    buffer[offset + i] = Convert.ToByte(bytes[i], 16);
                }
                if (length > 0)
                {
                    return length;
                }
            }
            else if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException();
            }
            else
            {
                Thread.Sleep(10);
            }
        }
        throw new ObjectDisposedException(nameof(HidStream));
    }

    public void Close()
    {
        // Close only sets a flag, which makes a waiting or later Read throw
        // ObjectDisposedException; unlike the real HidSharp stream, no device handle is released.
        closed = true;
    }

    // 追記された完全な1行を取り出す（なければ null）
    private string? NextLine()
    {
        if (!File.Exists(reportsFile))
        {
            return null;
        }
        using var file = new FileStream(reportsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        file.Position = position;
        var data = new byte[file.Length - position];
        int read = file.Read(data, 0, data.Length);
        int end = Array.IndexOf(data, (byte)'\n', 0, read);
        if (end < 0)
        {
            return null;
        }
        position += end + 1;
        return System.Text.Encoding.ASCII.GetString(data, 0, end);
    }
}
