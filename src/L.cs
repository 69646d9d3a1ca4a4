/*
 * Holds the launcher's UI language and translates English source text through per-language lookup
 * tables. Lang is the current code. T looks up the exact English string in the table for Lang, and
 * falls back to the English text when Lang is "en", when the language has no table, or when the
 * string has no entry. F formats the translated pattern with arguments. Apply walks an element
 * tree and overwrites its text in place. It returns at once for English, so it cannot turn an
 * already translated tree back into English. Calling it on text it has already translated finds no
 * key and leaves that text as it is.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Fifa09Launcher;

/// <summary>
/// The launcher's own language, separate from the game's. Strings are written in English
/// in the XAML and here; the Turkish table below is looked up by that English text, so an
/// untranslated string simply stays in English.
/// </summary>
public static class L
{
    /// <summary>First run picks the operating system's language: Turkish systems get the
    /// Turkish UI, everything else English.</summary>
    public static string DefaultLang
    {
        // The result is always a code listed in Languages, so a value from here can be assigned to
        // Lang without further checks.
        get
        {
            // Only the two-letter language part of the UI culture is used. Both tr-TR and a
            // Turkish culture of any other region give "tr".
            var sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // A language added to Languages becomes selectable here automatically. For example,
            // de-DE gives "de", which is not listed, so the result is "en".
            return Languages.Any(l => l.Code == sys) ? sys : "en";
        }
    }

    /// <summary>
    /// Starts as English until something assigns it. Changing it affects only later calls to T, F
    /// and Apply; text already shown keeps its current language. Codes are compared
    /// case-sensitively, in the lowercase form used in Languages.
    /// </summary>
    public static string Lang { get; set; } = "en";

    /// <summary>
    /// Code is the value compared with Lang and with the CultureInfo two-letter name, and it is
    /// also the key into Tables. Flag is a separate code ("gb" for English), so it cannot be
    /// derived from Code.
    /// </summary>
    public sealed record Language(string Code, string Name, string Flag);

    /// <summary>
    /// English has no entry in Tables because T returns its input unchanged for "en". A language
    /// listed here without a table works but shows every string in English.
    /// </summary>
    public static readonly Language[] Languages =
    {
        new("tr", "Türkçe", "tr"),
        new("en", "English", "gb"),
    };

    /// <summary>
    /// The lookup is an exact, case-sensitive match on the whole English string, including
    /// punctuation and characters such as "…". With Lang "tr", T("Sign in") returns "Giriş yap",
    /// while T("Sign in.") finds no key and returns "Sign in." unchanged.
    /// </summary>
    public static string T(string en)
        => Lang != "en" && Tables.TryGetValue(Lang, out var t) && t.TryGetValue(en, out var s) ? s : en;

    /// <summary>
    /// The pattern is translated before formatting, so the key must be the unformatted English
    /// pattern. With Lang "tr", F("Downloading… {0}%", 42) looks up that pattern, gets
    /// "İndiriliyor… %{0}" and returns "İndiriliyor… %42". This shows that a translation may move a
    /// placeholder. string.Format throws FormatException if a translation uses an index that has no
    /// matching argument.
    /// </summary>
    public static string F(string en, params object[] args) => string.Format(T(en), args);

    /// <summary>Swaps every translatable string in the visual tree. A TextBlock made of
    /// several inlines keeps its text.</summary>
    public static void Apply(DependencyObject root)
    {
        // Skips the whole tree walk for English, because the XAML text is already the English
        // source.
        if (Lang == "en") return;
        // Only two shapes of text are replaced. Any other element is left as it is, but its
        // children are still visited below.
        switch (root)
        {
            // Assigning Text replaces the TextBlock's inlines with a single run. Limiting this to
            // at most one inline keeps formatted runs and hyperlinks in multi-part text intact.
            // Empty text is skipped because it has nothing to look up.
            case TextBlock tb when !string.IsNullOrEmpty(tb.Text) && tb.Inlines.Count <= 1:
                tb.Text = T(tb.Text);
                break;
            // Only plain string content is translated, as on buttons, check boxes and labels with
            // literal text. Content that is itself an element is not replaced here; it is reached
            // through the logical-tree recursion below.
            case ContentControl cc when cc.Content is string cs:
                // This also runs on text that was set in code, so a ContentControl whose content
                // was already translated or built with F simply finds no key and stays unchanged.
                cc.Content = T(cs);
                break;
        }
        // The walk follows the logical tree, not the visual tree, so elements created by control
        // templates are not visited. Children that are not DependencyObjects, such as the string
        // content of a ContentControl, are skipped. Elements added after Apply runs are not
        // translated unless Apply is called on them again.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject d) Apply(d);
    }

    /// <summary>
    /// The outer key is a language code and the inner key is the exact English text used in the
    /// XAML or passed to T and F. Each placeholder index in a key must also appear in its
    /// translation. Trailing spaces, as in "Could not add to Steam: ", are part of the key. The
    /// entries use indexer assignment, so a repeated key silently overwrites the earlier entry
    /// instead of throwing. Entries whose text is the same in both languages, like "Online", give
    /// the same result as having no entry.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["tr"] = new()
        {
            // tabs
            ["Online"] = "Online",
            ["Display"] = "Ekran",
            ["Graphics"] = "Grafik",
            ["Controls"] = "Kontroller",
            ["Files"] = "Dosyalar",
            ["Achievements"] = "Başarımlar",

            // play button
            ["PLAY"] = "OYNA",

            // online tab
            ["Sign in with your SYRELIO.Online account to play online. Your username is your name in the game."]
                = "Online oynamak için SYRELIO.Online hesabınla giriş yap. Kullanıcı adın oyundaki adın olur.",
            ["Username"] = "Kullanıcı adı",
            ["Password"] = "Şifre",
            ["Remember me (sign in automatically next time)"] = "Beni hatırla (sonraki açılışta otomatik giriş)",
            ["Sign in"] = "Giriş yap",
            ["Create account"] = "Hesap oluştur",
            ["Forgot password?"] = "Şifremi unuttum",
            ["Not signed in: the game starts offline (SYRELIO.Online is not available)."]
                = "Giriş yapılmadı: oyun çevrimdışı açılır (SYRELIO.Online kullanılamaz).",
            ["Signed in as"] = "Giriş yapılan hesap",
            ["Connect SYRELIO.Online services"] = "SYRELIO.Online servislerine bağlan",
            ["Off: the game starts offline, even when you are signed in."]
                = "Kapalıyken oyun, giriş yapmış olsan bile çevrimdışı açılır.",
            ["My account"] = "Hesabım",
            ["Ranked 1v1, or a friendly with F1"] = "Dereceli 1v1 ya da F1 ile dostluk maçı",
            ["Ranked 1v1: in the game's online menu pick Ranked Match. It counts for MMR and the leaderboard."]
                = "Dereceli 1v1: oyunun online menüsünden Ranked Match'i seç. MMR'a ve sıralamaya işler.",
            ["Friendly with a friend (unranked): press F1 in the game. The friends panel opens in the menus and in the lobby."]
                = "Arkadaşınla dostluk maçı (derecesiz): oyunda F1'e bas. Arkadaşlar paneli menülerde ve lobide açılır.",
            ["Invite: create a lobby (Play a Friend), F1, pick a friend, Enter. Join: pick a friend's open lobby, Enter."]
                = "Davet: lobi kur (Play a Friend), F1, arkadaşını seç, Enter. Katıl: arkadaşının açık lobisini seç, Enter.",
            ["Invites pop up top right. Accept: F1, then Enter."]
                = "Davetler sağ üstte çıkar. Kabul: F1, sonra Enter.",
            ["Controller: hold Back. F7: achievements."]
                = "Kol: Back tuşunu basılı tut. F7: başarımlar.",
            ["10v10 Be A Pro: coming soon."] = "10v10 Be A Pro: yakında.",
            ["Sign out"] = "Çıkış yap",
            ["Country: {0}"] = "Ülke: {0}",
            ["Enter your username and password."] = "Kullanıcı adını ve şifreni gir.",
            ["Signing in…"] = "Giriş yapılıyor…",
            ["✓ Signed in. Press PLAY and open EA Sports Online in the game."]
                = "✓ Giriş yapıldı. OYNA'ya bas, oyunda EA Sports Online'a gir.",
            ["Signed out. The game will start offline."] = "Çıkış yapıldı. Oyun çevrimdışı açılacak.",
            ["Connecting to SYRELIO.Online…"] = "SYRELIO.Online'a bağlanılıyor…",
            ["Start the game offline instead?"] = "Oyunu çevrimdışı başlatayım mı?",
            ["Could not reach the SYRELIO.Online server. Check your internet connection."]
                = "SYRELIO.Online sunucusuna ulaşılamadı. İnternet bağlantını kontrol et.",
            ["The server sent an unexpected answer."] = "Sunucudan beklenmeyen bir cevap geldi.",
            ["Sign-in failed (HTTP {0})."] = "Giriş yapılamadı (HTTP {0}).",

            // display tab
            ["Language"] = "Dil",
            ["Render resolution"] = "Çizim çözünürlüğü",
            ["Resolution"] = "Çözünürlük",
            ["FSR · recommended"] = "FSR · önerilen",
            ["native"] = "doğal",
            ["720p and 1080p: AMD FSR sharpens and upscales the picture, fast on any PC. 2K and 4K: drawn natively, sharpest, but cost a lot of FPS. Fullscreen fills your screen; windowed uses the window size below."]
                = "720p ve 1080p: AMD FSR görüntüyü keskinleştirip büyütür, her bilgisayarda hızlı. 2K ve 4K: doğal çözünürlükte çizilir, en keskin ama FPS'i çok düşürür. Tam ekran ekranını doldurur; pencerede aşağıdaki pencere boyutu kullanılır.",
            ["Fullscreen (borderless, uses your desktop resolution)"] = "Tam ekran (kenarlıksız, masaüstü çözünürlüğü)",
            ["Window size"] = "Pencere boyutu",
            ["Monitor"] = "Monitör",
            ["Primary screen ({0} × {1})"] = "Ana monitör ({0} × {1})",
            ["Screen {0} ({1} × {2})"] = "{0}. monitör ({1} × {2})",
            ["Primary screen"] = "Ana monitör",
            ["Detailed log (turn on to report a bug, then play once and send the log)"]
                = "Ayrıntılı kayıt (hata bildirmek için aç, bir kez oyna ve kaydı gönder)",
            ["Writes much more to the log file. Leave it off for normal play."]
                = "Kayıt dosyasına çok daha fazla yazar. Normal oyunda kapalı kalsın.",
            ["Frame rate limit"] = "FPS sınırı",
            ["Unlimited runs as fast as your PC allows. Game speed is not affected."]
                = "Sınırsız, bilgisayarın ne kadar hızlıysa o kadar çalışır. Oyun hızı değişmez.",
            ["Unlimited"] = "Sınırsız",
            ["Auto (for your screen: {0} × {1} + FSR)"] = "Otomatik (ekranına göre: {0} × {1} + FSR)",
            ["1280 × 720 + FSR  (fastest, 1x)"] = "1280 × 720 + FSR  (en hızlı, 1x)",
            ["Texture filtering"] = "Doku filtreleme",
            ["Keeps the pitch, lines and crowd sharp at a distance. Almost free on modern GPUs."]
                = "Saha, çizgiler ve seyirci uzaktan da net görünür. Yeni ekran kartlarında neredeyse bedava.",
            ["Graphics API"] = "Grafik API",
            ["Vulkan is experimental: jersey numbers may be missing."]
                = "Vulkan deneysel: forma numaraları görünmeyebilir.",
            ["Direct3D 12 (recommended)"] = "Direct3D 12 (önerilen)",
            ["Vulkan (experimental)"] = "Vulkan (deneysel)",
            ["16x (recommended)"] = "16x (önerilen)",
            ["Off"] = "Kapalı",

            // controls tab
            ["Button prompts"] = "Tuş simgeleri",
            ["Play with keyboard (a controller works without this)"] = "Klavyeyle oyna (kol için gerekmez)",
            ["Reset to defaults"] = "Varsayılana dön",
            ["Press a key. Esc cancels."] = "Bir tuşa bas. Esc iptal eder.",
            ["press a key…"] = "tuşa bas…",
            ["{0} can't be bound. Try another key."] = "{0} atanamaz. Başka bir tuş dene.",
            ["Pop-up in game"] = "Oyunda bildirim",
            ["Sound"] = "Ses",

            // achievements tab
            ["No achievement data yet"] = "Henüz başarım verisi yok",
            ["Start the game once and the list will appear here."] = "Oyunu bir kez başlat, liste burada görünür.",
            ["{0} / {1} unlocked"] = "{0} / {1} açıldı",
            ["Secret achievement"] = "Gizli başarım",
            ["Locked"] = "Kilitli",

            // files tab
            ["Folder with your extracted Xbox 360 FIFA 09 files (default.xex, data0.big, ...)"]
                = "Xbox 360 FIFA 09 dosyalarının bulunduğu klasör (default.xex, data0.big, ...)",
            ["Browse…"] = "Gözat…",
            ["Verify game files"] = "Oyun dosyalarını doğrula",
            ["Add to Steam"] = "Steam'e ekle",
            ["Adds the game to your Steam library with artwork. Works on Steam Deck too."]
                = "Oyunu görselleriyle Steam kütüphanene ekler. Steam Deck'te de çalışır.",
            ["Game content is not included. Use files from your own copy of the game."]
                = "Oyun içeriği dahil değildir. Kendi oyun kopyanın dosyalarını kullan.",
            ["default.xex not found in this folder."] = "Bu klasörde default.xex bulunamadı.",
            ["Checking…"] = "Kontrol ediliyor…",
            ["✓ default.xex matches the supported version."] = "✓ default.xex desteklenen sürümle aynı.",
            ["✗ default.xex is a different version (other region or title update). This build will likely crash with it."]
                = "✗ default.xex farklı bir sürüm (başka bölge veya güncelleme). Bu sürümle oyun büyük ihtimalle çöker.",
            ["✗ Wrong game version. This port works with FIFA 09 (Europe) (En,Nl,Sv) or FIFA 09 (USA): dump one of them from your own Xbox 360 disc."]
                = "✗ Yanlış oyun sürümü. Bu port FIFA 09 (Europe) (En,Nl,Sv) veya FIFA 09 (USA) ile çalışır: bunlardan birini kendi Xbox 360 diskinden dump'la.",
            ["Your FIFA 09 files are a different version (another region or a title update)."]
                = "FIFA 09 dosyaların farklı bir sürüm (başka bölge ya da güncelleme yüklenmiş).",
            ["This port works with FIFA 09 (Europe) (En,Nl,Sv) or FIFA 09 (USA), Xbox 360, without title updates. Dump one of them from your own disc and set its folder under Files."]
                = "Bu port FIFA 09 (Europe) (En,Nl,Sv) veya FIFA 09 (USA), Xbox 360, güncellemesiz sürümle çalışır. Bunlardan birini kendi diskinden dump'la ve klasörünü Dosyalar sekmesinde seç.",
            ["With other versions the game crashes. Start anyway?"]
                = "Başka sürümlerle oyun çöker. Yine de başlatılsın mı?",
            ["Wrong game version"] = "Yanlış oyun sürümü",
            ["Steam is not installed (or was never started on this PC)."]
                = "Steam kurulu değil (ya da bu PC'de hiç açılmamış).",
            ["Steam has to be closed to add the game. Close Steam now? It will be restarted afterwards."]
                = "Oyunu eklemek için Steam'in kapanması gerekiyor. Şimdi kapatılsın mı? Sonra yeniden açılacak.",
            ["Closing Steam…"] = "Steam kapatılıyor…",
            ["Steam did not close. Exit it from the tray icon and try again."]
                = "Steam kapanmadı. Sistem tepsisinden çıkıp tekrar dene.",
            ["No Steam account found. Log in to Steam once, then try again."]
                = "Steam hesabı bulunamadı. Steam'e bir kez giriş yapıp tekrar dene.",
            ["✓ Added to Steam. Hold Shift while starting from Steam to open this launcher."]
                = "✓ Steam'e eklendi. Steam'den açarken Shift'e basılı tutarsan bu launcher açılır.",
            ["Could not add to Steam: "] = "Steam'e eklenemedi: ",

            // run
            ["Ready"] = "Hazır",
            ["bin\\fifa09.exe is missing. Reinstall the port."] = "bin\\fifa09.exe yok. Oyunu yeniden kur.",
            ["Game files not found. Set your FIFA 09 folder under Game files."]
                = "Oyun dosyaları bulunamadı. Dosyalar sekmesinden FIFA 09 klasörünü seç.",
            ["Preparing game files…"] = "Oyun dosyaları hazırlanıyor…",
            ["Could not apply the mods (buttons / intro / signature):"] = "Modlar uygulanamadı (tuşlar / intro / imza):",
            ["The game will start without them."] = "Oyun bunlar olmadan açılacak.",
            ["Could not start the game:"] = "Oyun başlatılamadı:",

            // report a problem
            ["Report a problem"] = "Sorun bildir",
            ["Send log"] = "Log gönder",
            ["Write what happened (minute, opponent), then send. The game's log file goes to the SYRELIO.Online team."]
                = "Ne olduğunu yaz (dakika, rakip), sonra gönder. Oyunun kayıt dosyası SYRELIO.Online ekibine gider.",
            ["Sign in on the Online tab first."] = "Önce Online sekmesinden giriş yap.",
            ["No log yet: start the game once."] = "Henüz kayıt yok: oyunu bir kez başlat.",
            ["Sending…"] = "Gönderiliyor…",
            ["✓ Sent. Thank you!"] = "✓ Gönderildi. Teşekkürler!",
            ["Could not send the log: "] = "Log gönderilemedi: ",

            // self-update
            ["New launcher version: v{0}"] = "Yeni launcher sürümü: v{0}",
            ["Update now"] = "Şimdi güncelle",
            ["Download"] = "İndir",
            ["Later"] = "Sonra",
            ["Downloading… {0}%"] = "İndiriliyor… %{0}",
            ["Installing the update. The launcher will open again in a moment."]
                = "Güncelleme kuruluyor. Launcher birazdan yeniden açılacak.",
            ["The update could not be downloaded:"] = "Güncelleme indirilemedi:",
            ["The downloaded file is damaged (checksum mismatch). Try again later."]
                = "İndirilen dosya bozuk (sağlama tutmadı). Daha sonra tekrar dene.",
        },
    };
}
