// Shorthand — starter data. The snippets below are what a new install looks
// like. The examples fire on a trailing delimiter after a ';'-prefixed
// abbreviation; the typo group fires on the plain misspelt word.


namespace Shorthand.Core;

/// <summary>
/// Starter content only; the arrays and the word set are shared static instances, so any code that
/// edits them changes them for the whole process.
/// </summary>
public static class Defaults
{
    // --- Apps where nothing is ever expanded ------------------------------------
    // Password managers first. An app that is not installed is harmless here —
    // the process simply never exists.
    public static readonly string[] ExcludedApps =
    [
        "keepass.exe", "keepassxc.exe", "1password.exe", "bitwarden.exe",
        "lastpass.exe", "dashlane.exe", "nordpass.exe", "roboform.exe",
        "enpass.exe", "keeperpasswordmanager.exe", "protonpass.exe", "passwordsafe.exe",
        // Remote-desktop clients. A session window is a credential surface just
        // like a password manager is, so it is listed by process name too.
        "mstsc.exe", "msrdc.exe", "anydesk.exe", "teamviewer.exe",
        // VNC-family viewers and a hardware-accelerated session client.
        "rustdesk.exe", "vncviewer.exe", "parsecd.exe",
        "remoting_desktop.exe",
        // Hyper-V / hypervisor and guest-session consoles. Excluding the host
        // process covers every guest session it shows.
        "vmconnect.exe", "virtualboxvm.exe", "vmware.exe",
        "vmware-vmx.exe", "vmplayer.exe", "qemu-system-x86_64.exe"
    ];

    // --- Typo corrections ------------------------------------------------------
    // Seeded into a folder of their own, so the user can turn them off.
    public static readonly (string abbr, string correct)[] Typos =
    [
        ("teh", "the"),          ("hte", "the"),
        ("adn", "and"),          ("nad", "and"),
        ("taht", "that"),        ("thta", "that"),
        ("wiht", "with"),        ("whit", "with"),
        ("wich", "which"),       ("whcih", "which"),
        ("thier", "their"),
        ("recieve", "receive"),  ("recieved", "received"),
        ("acheive", "achieve"),
        ("beleive", "believe"),
        ("freind", "friend"),
        ("wierd", "weird"),
        ("seperate", "separate"),
        ("definately", "definitely"),
        ("occured", "occurred"), ("occurence", "occurrence"),
        ("untill", "until"),
        ("becuase", "because"),  ("beacuse", "because"),
        ("accomodate", "accommodate"),
        ("adress", "address"),
        ("alot", "a lot"),
        ("arguement", "argument"),
        ("begining", "beginning"),
        ("calender", "calendar"),
        ("collegue", "colleague"),
        ("comming", "coming"),
        ("commitee", "committee"),
        ("concious", "conscious"),
        ("embarass", "embarrass"),
        ("enviroment", "environment"),
        ("existance", "existence"),
        ("goverment", "government"),
        ("gaurd", "guard"),
        ("happend", "happened"),
        ("immediatly", "immediately"),
        ("independant", "independent"),
        ("knowlege", "knowledge"),
        ("liason", "liaison"),
        ("neccessary", "necessary"), ("necesary", "necessary"),
        ("noticable", "noticeable"),
        ("occassion", "occasion"),
        ("posession", "possession"),
        ("publically", "publicly"),
        ("realy", "really"),
        ("refered", "referred"),
        ("succesful", "successful"),
        ("suprise", "surprise"),
        ("tommorow", "tomorrow"), ("tomorow", "tomorrow"),
        ("truely", "truly"),
        ("wether", "whether"),
        ("writting", "writing"),
        ("yuo", "you"),
        ("jsut", "just"),
        ("knwo", "know"),
        ("waht", "what"),
        ("woudl", "would"), ("shoudl", "should"), ("coudl", "could"),
        ("dont", "don't"),
        ("doesnt", "doesn't"),
        ("didnt", "didn't"),
        ("cant", "can't"),
        ("wont", "won't"),
        ("isnt", "isn't")
    ];

    // --- Spell: the common vocabulary ------------------------------------------
    // High-frequency words, compared case-insensitively.
    public static readonly HashSet<string> CommonWords = new(
        ("a about above across act add after again against age ago agree air all allow almost alone along already also " +
        "always am among an and animal another answer any anyone anything appear are area arm around art as ask at away " +
        "back bad bag ball bank base be bear beat beautiful became because become bed been before began begin behind " +
        "being believe below best better between big bill bit black blue board boat body book born both box boy break " +
        "bring brother brought build built bus business busy but buy by call came can car card care carry case cat " +
        "catch cause cent centre center certain chair chance change check child children choose city class clean clear " +
        "close cold colour color come common company complete could country course cover cross cry cup cut dark date day " +
        "dead deal dear decide deep did die different difficult dinner do does dog done door down draw dream dress " +
        "drink drive drop dry due during each ear early earth east easy eat edge egg eight either else end enough " +
        "enter even evening ever every everyone everything example except eye face fact fall family far farm fast " +
        "father fear feel feet fell felt few field fight fill final find fine finger finish fire first fish fit five " +
        "floor fly follow food foot for force forget form found four free friend from front full fun game garden gave " +
        "get girl give glad glass go god goes gold gone good got great green ground group grow had hair half hall " +
        "hand happen happy hard has hat have he head hear heard heart heat heavy held hello help her here high hill " +
        "him his hit hold hole home hope horse hot hour house how however hundred i idea if important in inside " +
        "instead into is it its job join jump just keep kept key kill kind king knew know lady land large last late " +
        "later laugh law lay lead learn least leave led left leg less let letter lie life light like line list listen " +
        "little live long look lost lot love low made main make man many map mark may me mean meet men met middle might " +
        "mile milk mind mine minute miss money month moon more morning most mother mountain move much music must my " +
        "name near need never new news next nice night nine no none nor north not note nothing notice now number of off " +
        "offer office often oh oil old on once one only open or order other our out outside over own page paid pair " +
        "paper part party pass past pay people perhaps person pick picture piece place plan plant play please point " +
        "poor possible post power present press pretty problem pull push put question quick quiet quite race rain ran " +
        "reach read ready real really reason red remember rest return rich ride right ring rise river road rock room " +
        "round rule run sad safe said sail same sat save saw say school sea seat second see seem seen sell send sense " +
        "sent serve set seven several shall she ship shoe shop short should show shut sick side sign simple since " +
        "sing sir sister sit six size sky sleep slow small smile so some someone something sometimes son song soon " +
        "sorry sound south space speak special spend spoke spot spring stand star start stay step still stone stood " +
        "stop store story street strong study such sugar summer sun sure surprise sweet table take talk tall tea " +
        "teach tell ten test than thank that the their them then there these they thing think third this those though " +
        "thought three through throw tie till time tiny to today together told tomorrow too took top total touch town " +
        "train travel tree trip true try turn twenty two type under understand until up upon us use usual very visit " +
        "voice wait walk wall want war warm was wash watch water way we wear weather week well went were west what " +
        "when where whether which while white who whole whose why wide wife will win wind window wish with within " +
        "without woman women wonder wood word work world would write wrong year yes yet you young your"
        ).Split(' ', StringSplitOptions.None), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once per settings store: it returns at once when the Seeded flag is set, so calling it
    /// on every start is expected and cheap.
    /// </summary>
    public static void Seed(Db db)
    {
        // Settings are loaded first because the same object is written back at the end with the
        // flag set; saving a fresh object instead could drop other settings.
        var s = db.LoadSettings();
        // Because of this guard, a user who deletes the example or typo groups does not get them
        // back on the next start.
        if (s.Seeded) return;

        // Only this group has the kind "examples"; the typo group below has its own kind, and the
        // user can turn either off.
        var examples = db.AddGroup("Examples", "examples");
        // Every example defaults to a delimiter trigger that keeps the delimiter; the optional
        // callback overrides fields after the defaults are set and before the save, so its values
        // win.
        void add(string abbr, string name, string content, Action<Snippet>? more = null)
        {
            // GroupId is read from the examples group as already created, so AddGroup must return
            // it with its Id set for the snippets to land in it.
            var sn = new Snippet { GroupId = examples.Id, Abbr = abbr, Name = name, Content = content,
                                   Trigger = Trigger.Delimiter, KeepDelimiter = true };
            // A null callback leaves the defaults untouched.
            more?.Invoke(sn);
            db.SaveSnippet(sn);
        }

        // One of each variable, so the first expansion a user ever sees is the
        // whole idea: typed text becomes filled-in text.
        add(";ty",    "Thank you",            "thank you", s => s.MatchCase = true);
        // Multi-line content uses '\n' line breaks; dropping the delimiter keeps a stray space or
        // Enter from trailing the last line.
        add(";addr",  "Address",
            "221B Baker Street\nLondon NW1 6XE\nUnited Kingdom",
            s => s.KeepDelimiter = false);
        // The text after the colon is a date format pattern, so "{date:d MMMM yyyy}" renders a
        // date such as "5 March 2025".
        add(";date",  "Today's date",         "{date:d MMMM yyyy}");
        add(";time",  "The time now",         "{time:HH:mm}");
        // The offset is applied before formatting: a Monday plus 7 days reads as "Due by Monday,
        // 10 March".
        add(";due",   "A date a week from now", "Due by {date today + 7 days:dddd, d MMMM}");
        // The showcase. {optional:} around a sentence and {snippet:} pulling
        // another snippet into it.
        add(";reply", "Order reply (asks for the details)",
            "Hi {name},\n\nThank you for your order {order number}. {optional:Mention delivery}" +
            "It will be with you by {date today + 3 days:dddd, d MMMM}. {/optional}" +
            "It was sent by {courier:choice=Royal Mail|DHL|FedEx}.\n\n{snippet:;ty} for shopping with us.",
            s => s.KeepDelimiter = false);

        // A cursor mark, because the first question a user asks is "where does
        // it put my cursor".
        add(";a", "HTML link around what I copied", "<a href=\"{clipboard}\">{cursor}</a>",
            s => { s.Trigger = Trigger.Delimiter; s.KeepDelimiter = false; });

        // Key{TAB}Value: the smallest {key:} and the smallest form there is.
        add(";form", "Fill a two-box form", "Jane Doe{key:tab}jane@example.com", s => s.KeepDelimiter = false);

        // A formatted one, built as a rich document.
        var sig = new RichDoc();
        // Each Block is one paragraph, so the signature comes out as three lines.
        sig.Blocks.Add(new Block { Runs = [new Run { Text = "Kind regards," }] });
        sig.Blocks.Add(new Block { Runs = [new Run { Text = "Jane Doe", Bold = true }] });
        // The visible text and the link target are set separately; changing one does not change
        // the other.
        sig.Blocks.Add(new Block { Runs = [new Run { Text = "example.com", Link = "https://example.com" }] });
        // The content is the document's JSON, and Rich = true is set with it; a snippet holding
        // this JSON without that flag would hold the raw JSON as its text.
        add(";sig", "Email signature (formatted)", sig.ToJson(), s => { s.Rich = true; s.KeepDelimiter = false; });

        // Loose correction snippets. A distinct group, so a user turns them off
        // without losing the rest.
        var typos = db.AddGroup("Common typos", "typos");
        // Each correction is saved with the correct word as both its name and its content, with
        // match case on, so the list must hold no duplicate abbreviation if each abbreviation
        // should map to one word.
        foreach (var (abbr, word) in Typos)
            db.SaveSnippet(new Snippet { GroupId = typos.Id, Abbr = abbr, Name = word, Content = word,
                                          Trigger = Trigger.Delimiter, KeepDelimiter = true, MatchCase = true });

        // The flag is set only after every snippet has been saved; if seeding fails partway, the
        // next start seeds again and may add the same groups a second time.
        s.Seeded = true;
        db.SaveSettings(s);
    }
}
