// ViGEmバスドライバとそのクライアント（Nefarius.ViGEm.Client パッケージ）の代役（Windows以外の環境用）。
// 仮想Xbox 360コントローラーの状態を持ち、送られたレポートを標準出力に書く。
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client;

/// <summary>
/// Constructs always; the real client throws without the bus driver.
/// </summary>
public class ViGEmClient : IDisposable
{
    private readonly List<IXbox360Controller> controllers = new List<IXbox360Controller>();

    public IXbox360Controller CreateXbox360Controller()
    {
        var controller = new Xbox360Controller();
        controllers.Add(controller);
        return controller;
    }

    // バスとの接続を閉じると、残っている仮想コントローラーも外れる
    public void Dispose()
    {
        controllers.ForEach(c => c.Disconnect());
    }
}
