/*
 * The report-consent question for the web page, sent once before the native side is ready: the
 * same question, choices and defaults as the first-run ReportSettingsForm. The page answers with
 * a settings save that sets ErrorReportsAsked.
 */
namespace VelsaFen
{
    internal sealed class OnboardingMessage
    {
        public string title = "Помочь исправлять ошибки";
        public string text = "Отправлять отчёты об ошибках раз в час, если появились новые ошибки. " +
            "Пароли, ключи VPN, содержимое страниц и полный журнал посещений не отправляются. " +
            "Отчёты доступны администратору VELSAFEN и удаляются через 7 дней.";
        public string sitesText = "Добавлять адреса проблемных сайтов";
        /// <summary>
        /// Sending is off until the user turns it on.
        /// </summary>
        public bool reports = false;
        public bool sites = false;
    }
}
