/*
 * Dialog that edits a copy of the preferences. Two combo boxes map DNS modes to list positions
 * through Index and Value. Apply writes the choices back, round-trips the copy through Serialize
 * and Parse, and closes with OK.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace VelsaFen {
internal sealed class NetworkSettingsForm : SettingsDialog {
    internal Preferences Result { get; private set; }
    internal NetworkSettingsForm(Preferences preferences) : base("Подписки и DNS", "Источник серверов и разрешение доменных имён.", "НАСТРОЙКИ") {
        // Works on a clone, so the caller's preferences change only if it takes Result.
        Result=preferences.Clone();
        Caption("Источник подписки",28,133,504,25,11F,Theme.Text,true); Caption("MELTENOR VPN",28,165,504,32,12F,Theme.Text,true);
        Caption("Серверы вашей подписки MELTENOR VPN.",28,209,504,42,9F,Theme.Muted,false);
        Caption("DNS напрямую",28,285,504,25,11F,Theme.Text,true);
        var direct=Choice("DNS напрямую",317,new[]{"Автоматически","Системный DNS"}.Concat(DnsOptions.Names.Select(n=>n+" · DoH")).ToArray(),Index(Result.DirectDnsMode,true));
        Caption("Авто: системный DNS, затем Cloudflare / Google. Можно выбрать Яндекс DoH. Локальные имена всегда разрешаются системой.",28,361,504,66,9F,Theme.Muted,false);
        Caption("DNS через VPN",28,441,504,25,11F,Theme.Text,true);
        var vpn=Choice("DNS через VPN",473,new[]{"Автоматически · Cloudflare / Google"}.Concat(DnsOptions.Names.Select(n=>n+" · DoH")).ToArray(),Index(Result.VpnDnsMode,false));
        Caption("Запросы этого DNS идут через VPN. Ручной выбор — без подмены провайдера. Настройки DNS Windows не меняются. Загрузка подписки и первоначальный поиск адреса VPN-сервера используют DNS Windows.",28,517,504,90,9F,Theme.Muted,false);
        Footer("Применить",delegate {
            Result.SubscriptionSource="meltenor";
            Result.DirectDnsMode=Value(direct.SelectedIndex,true); Result.VpnDnsMode=Value(vpn.SelectedIndex,false);
            Result=Preferences.Parse(Result.Serialize(),false); DialogResult=DialogResult.OK;
        });
    }
    private ComboBox Choice(string name,int y,string[] values,int index) {
        var c=new ComboBox{AccessibleName=name,DropDownStyle=ComboBoxStyle.DropDownList,Location=new System.Drawing.Point(28,y),Size=new System.Drawing.Size(504,32)};
        // A negative index is clamped to the first item.
        c.Items.AddRange(values); c.SelectedIndex=Math.Max(0,index); Controls.Add(c); return c;
    }
    /// <summary>
    /// The direct list holds auto, system, then the providers (offset 2); the VPN list holds auto,
    /// then the providers (offset 1). The first provider is index 2 for direct and 1 for VPN. An
    /// unknown value gives IndexOf -1, which lands on system for direct and auto for VPN.
    /// </summary>
    private static int Index(string value,bool direct) => value=="auto"?0:(direct&&value=="system")?1:Array.IndexOf(DnsOptions.Providers,value)+(direct?2:1);
    /// <summary>
    /// Inverse of Index, using the same offsets.
    /// </summary>
    private static string Value(int index,bool direct) => index==0?"auto":direct&&index==1?"system":DnsOptions.Providers[index-(direct?2:1)];
}
}
