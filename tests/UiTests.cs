// The application log (format, redaction, change events) and the UI kit it shares with every window.
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace VelsaFen.Tests
{
    [Collection("AppLog")]
    public class AppLogTests
    {
        [Fact]
        public void WriteAddsATimedLineToSnapshotAndFileAndRaisesChanged()
        {
            AppLog.Clear();
            int raised = 0;
            Action counter = () => raised++;
            AppLog.Changed += counter;
            try { Task.Run(() => AppLog.Write("Подключение", "Подключено.")).Wait(); }
            finally { AppLog.Changed -= counter; }
            string[] snapshot = AppLog.Snapshot().Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(new[] { "VELSAFEN 2.5.13", "Журнал событий приложения", "" }, new[] { snapshot[0], snapshot[1], snapshot[2] });
            Assert.Contains(snapshot, line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d\d:\d\d:\d\d  Подключение · Подключено\.$"));
            Assert.True(raised >= 1);
            Assert.Contains("Подключение · Подключено.", File.ReadAllText(AppLog.LogPath));
        }

        [Fact]
        public void ExceptionsAreMarkedOnOneLine()
        {
            AppLog.Clear();
            AppLog.WriteException("Серверы", new InvalidOperationException("строка1\nстрока2"));
            Assert.Contains("Серверы · Ошибка: InvalidOperationException: строка1 строка2", AppLog.Snapshot());
        }

        [Fact]
        public void ClearEmptiesMemoryAndFile()
        {
            AppLog.Write("Программа", "Запуск перед очисткой.");
            AppLog.Clear();
            Assert.DoesNotContain("Запуск перед очисткой.", AppLog.Snapshot());
            Assert.True(!File.Exists(AppLog.LogPath) || !File.ReadAllText(AppLog.LogPath).Contains("Запуск перед очисткой."));
        }

        [Fact]
        public void CoreOutputKeepsOnlyErrorLines()
        {
            AppLog.Clear();
            AppLog.CoreError("INFO [123] inbound/tun started");
            AppLog.CoreError("ERROR [124] outbound/vless: dial tcp: connection refused");
            AppLog.CoreError("");
            string text = AppLog.Snapshot();
            Assert.DoesNotContain("inbound/tun started", text);
            Assert.Contains("Сетевое ядро · ERROR [124] outbound/vless: dial tcp", text);
        }

        [Theory]
        [InlineData("vless://0a1b2c3d@nl.example:443?security=reality&pbk=XYZ#NL", "vless://***")]
        [InlineData("proxy http://user:s3cret@127.0.0.1:8080/ failed", "proxy http://***@127.0.0.1:8080/ failed")]
        [InlineData("заголовок Bearer abc.def-ghi отклонён", "заголовок Bearer *** отклонён")]
        [InlineData("{\"token\":\"t-123\",\"name\":\"pc\"}", "{\"token\":\"***\",\"name\":\"pc\"}")]
        [InlineData("password=hunter2&user=bob", "password=***&user=bob")]
        [InlineData("Подписки: загружено 12, не поддерживается 0.", "Подписки: загружено 12, не поддерживается 0.")]
        public void RedactMasksSecretsAndLeavesPlainText(string input, string expected)
        {
            Assert.Equal(expected, AppLog.Redact(input));
        }

        [Fact]
        public void WrittenLinesAreRedacted()
        {
            AppLog.Clear();
            AppLog.Write("Подписки", "Ссылка trojan://pw@host:443 не поддерживается");
            Assert.DoesNotContain("pw@host", AppLog.Snapshot());
            Assert.DoesNotContain("pw@host", File.ReadAllText(AppLog.LogPath));
        }
    }

    public class WindowsIntegrationTests
    {
        [Fact]
        public void StartupEntryStartsWithTheStartupSwitchAndIsRemovedWhenOff()
        {
            string config = Path.Combine(Path.GetTempPath(), "velsafen-xdg-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                string entry = Path.Combine(config, "autostart", "velsafen.desktop");
                WindowsIntegration.ConfigureStartup(true, "/opt/velsafen/VELSAFEN.exe");
                Assert.Contains("Exec=mono \"/opt/velsafen/VELSAFEN.exe\" --startup", File.ReadAllText(entry));
                WindowsIntegration.ConfigureStartup(false, "/opt/velsafen/VELSAFEN.exe", false);
                Assert.False(File.Exists(entry));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                if (Directory.Exists(config)) Directory.Delete(config, true);
            }
        }
    }

    public class UiKitTests
    {
        [Fact]
        public void EmptyListShowsItsPlaceholderBeforeTheFormIsShown()
        {
            using (var form = new System.Windows.Forms.Form())
            {
                var list = new ApplicationList("Список пока пуст", "Добавьте сайт");
                form.Controls.Add(list);
                list.RefreshEmpty();
                Assert.Equal(1, list.Controls.GetChildIndex(list.ItemsList));
            }
        }
    }
}
