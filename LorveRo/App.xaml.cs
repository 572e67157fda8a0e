using System.IO;
using System.IO.Pipes;

namespace LorveRo;

/// <summary>
/// Điểm vào: mở MainWindow với dòng lệnh. Đúp file trong Explorer khi phần mềm đang chạy thì
/// đường dẫn được gửi sang cửa sổ đang chạy qua một named pipe, cửa sổ đó lên trước và nạp file.
/// </summary>
public partial class App : Application
{
    private const string PipeName = "LorveRo.MoFile";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Đã có cửa sổ đang chạy thì nó nhận đường dẫn, lần mở này thôi.
        if (SendToRunning(e.Args.FirstOrDefault() ?? ""))
        {
            Shutdown();
            return;
        }
        var w = new MainWindow(e.Args);
        MainWindow = w;
        // Lỗi lọt tới đây thì báo trên cửa sổ, không tắt ngang nhạc đang phát.
        DispatcherUnhandledException += (_, ex) => { w.ToastError(ex.Exception.Message); ex.Handled = true; };
        w.Show();
        _ = ListenAsync(w);
    }

    /// <summary>Gửi đường dẫn cho cửa sổ đang chạy. Trả false khi không có cửa sổ nào đang nghe.</summary>
    private static bool SendToRunning(string path)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(300);
            using var w = new StreamWriter(pipe);
            w.WriteLine(path);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>Nghe lần mở sau, mỗi lần một đường dẫn (rỗng: chỉ đưa cửa sổ lên trước), chạy trên luồng giao diện.</summary>
    private static async Task ListenAsync(MainWindow w)
    {
        while (true)
        {
            using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            using var r = new StreamReader(pipe);
            var path = await r.ReadLineAsync();
            if (path != null) w.OpenExternalFile(path);
        }
    }
}
