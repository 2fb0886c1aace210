/*
 * Holds the starter texts offered for new files. Full example documents in HTML, PHP, JavaScript,
 * CSS and Java are raw string literal constants; C# strips the indentation in front of each
 * closing """ from every line, so the stored text starts at column zero. ForExtension picks
 * minimal starter text from a file extension. All pairs several constants with a title, a
 * description, a LanguageKind and a suggested file name. Html5Skeleton is reached both ways:
 * through ForExtension for .html/.htm and through the last All entry.
 */
namespace WebForge.Models;

public static class Templates
{
    /// <summary>
    /// Minimal HTML5 document with Swedish lang, UTF-8 charset, a viewport meta tag and an empty
    /// body.
    /// </summary>
    public const string Html5Skeleton = """
        <!DOCTYPE html>
        <html lang="sv">
        <head>
            <meta charset="UTF-8">
            <meta name="viewport" content="width=device-width, initial-scale=1.0">
            <title>Dokument</title>
        </head>
        <body>
            
        </body>
        </html>
        """;

    /// <summary>
    /// Self-contained page whose CSS is inline, so it renders with no other files. Because
    /// box-sizing is border-box, main's 960px max width includes its 24px side padding, leaving
    /// 912px. The auto-fit grid therefore fits three 240px cards (3*240 + 2*18 = 756) but not four
    /// (4*240 + 3*18 = 1014). The negative top margin on main pulls the cards up over the gradient
    /// header.
    /// </summary>
    public const string HtmlPage = """
        <!DOCTYPE html>
        <html lang="sv">
        <head>
            <meta charset="UTF-8">
            <meta name="viewport" content="width=device-width, initial-scale=1.0">
            <title>Min sida</title>
            <style>
                :root { --accent: #5b8cff; --accent2: #a06bff; }
                * { box-sizing: border-box; }
                body {
                    margin: 0;
                    font-family: "Segoe UI", system-ui, sans-serif;
                    background: #f4f6fb;
                    color: #1d2433;
                }
                header {
                    background: linear-gradient(135deg, var(--accent), var(--accent2));
                    color: white;
                    padding: 72px 24px 96px;
                    text-align: center;
                }
                header h1 { margin: 0 0 8px; font-size: 2.6rem; }
                header p { margin: 0; opacity: .9; font-size: 1.15rem; }
                main {
                    max-width: 960px;
                    margin: -56px auto 48px;
                    padding: 0 24px;
                    display: grid;
                    gap: 18px;
                    grid-template-columns: repeat(auto-fit, minmax(240px, 1fr));
                }
                .card {
                    background: white;
                    border-radius: 16px;
                    padding: 24px;
                    box-shadow: 0 12px 32px rgba(20, 30, 60, .08);
                }
                .card h2 { margin-top: 0; color: var(--accent); }
                .button {
                    display: inline-block;
                    padding: 10px 18px;
                    border-radius: 10px;
                    background: var(--accent);
                    color: white;
                    text-decoration: none;
                    font-weight: 600;
                }
            </style>
        </head>
        <body>
            <header>
                <h1>Hej världen!</h1>
                <p>Min första sida skapad i WebForge.</p>
            </header>

            <main>
                <section class="card">
                    <h2>Snabbt</h2>
                    <p>Ändra koden till vänster – förhandsgranskningen uppdateras direkt medan du skriver.</p>
                </section>
                <section class="card">
                    <h2>Responsivt</h2>
                    <p>Testa knapparna för dator, surfplatta och mobil ovanför förhandsgranskningen.</p>
                </section>
                <section class="card">
                    <h2>Kom igång</h2>
                    <p>Spara filen i en mapp och lägg till bilder och CSS bredvid den.</p>
                    <a class="button" href="#">Läs mer</a>
                </section>
            </main>
        </body>
        </html>
        """;

    /// <summary>
    /// The PHP block runs before any HTML is sent. date("G") gives the hour 0–23 without a leading
    /// zero; for example, 14 is not below 10 but is below 18, so the greeting becomes "Hej". Text
    /// is printed through htmlspecialchars, and the foreach uses the colon syntax so one li is
    /// emitted per array entry.
    /// </summary>
    public const string PhpPage = """
        <?php
        $namn = "världen";
        $timme = (int) date("G");
        $halsning = $timme < 10 ? "God morgon" : ($timme < 18 ? "Hej" : "God kväll");
        $sprak = ["HTML", "CSS", "JavaScript", "PHP"];
        ?>
        <!DOCTYPE html>
        <html lang="sv">
        <head>
            <meta charset="UTF-8">
            <meta name="viewport" content="width=device-width, initial-scale=1.0">
            <title>PHP-sida</title>
            <style>
                body { font-family: "Segoe UI", system-ui, sans-serif; max-width: 720px; margin: 48px auto; padding: 0 24px; color: #1d2433; }
                h1 { color: #6c5ce7; }
                li { padding: 4px 0; }
            </style>
        </head>
        <body>
            <h1><?= htmlspecialchars("$halsning, $namn!") ?></h1>
            <p>Sidan skapades klockan <strong><?= date("H:i:s") ?></strong> av PHP <?= PHP_VERSION ?>.</p>

            <h2>Språk du kan använda</h2>
            <ul>
            <?php foreach ($sprak as $s): ?>
                <li><?= htmlspecialchars($s) ?></li>
            <?php endforeach; ?>
            </ul>
        </body>
        </html>
        """;

    /// <summary>
    /// [...tal] sorts a copy, so the reduce still sees the original array; the sum is 31. The a - b
    /// comparator sorts numerically, whereas the default sort compares values as strings.
    /// </summary>
    public const string JavaScript = """
        // Tryck F5 (Kör) – utdata från console.log visas i förhandsgranskningen.

        const namn = "WebForge";
        console.log(`Hej från ${namn}!`);

        const tal = [3, 1, 4, 1, 5, 9, 2, 6];
        console.log("Sorterat:", [...tal].sort((a, b) => a - b));
        console.info("Summa:", tal.reduce((s, t) => s + t, 0));

        const person = { namn: "Alva", sprak: ["C#", "JavaScript"] };
        console.log(person);

        console.warn("Det här är en varning.");
        """;

    /// <summary>
    /// The :root custom properties are read back with var(), so changing --accent recolours the
    /// header and the primary button together.
    /// </summary>
    public const string Css = """
        /* Ändra stilarna – förhandsgranskningen visar en exempelsida med vanliga element. */

        :root {
            --accent: #5b8cff;
            --text: #1d2433;
            --bg: #f4f6fb;
        }

        body {
            margin: 0;
            font-family: "Segoe UI", system-ui, sans-serif;
            background: var(--bg);
            color: var(--text);
            line-height: 1.6;
        }

        .site-header {
            background: var(--accent);
            color: white;
            padding: 32px 24px;
        }

        .site-header nav a {
            color: white;
            margin-right: 16px;
            text-decoration: none;
            font-weight: 600;
        }

        .container {
            max-width: 900px;
            margin: 24px auto;
            padding: 0 24px;
        }

        .card {
            background: white;
            border-radius: 12px;
            padding: 20px;
            margin-bottom: 16px;
            box-shadow: 0 8px 24px rgba(0, 0, 0, .06);
        }

        button {
            border: 0;
            border-radius: 8px;
            padding: 8px 16px;
            cursor: pointer;
        }

        button.primary {
            background: var(--accent);
            color: white;
        }
        """;

    /// <summary>
    /// The public class is named Main, which Java requires to match the file name Main.java used in
    /// All. The loop prints 55, and withNano(0) drops the fractional seconds from the printed time.
    /// </summary>
    public const string Java = """
        import java.time.LocalTime;

        public class Main {
            public static void main(String[] args) {
                System.out.println("Hej från Java i WebForge!");

                int summa = 0;
                for (int i = 1; i <= 10; i++) {
                    summa += i;
                }
                System.out.println("Summan av 1..10 = " + summa);
                System.out.println("Klockan är " + LocalTime.now().withNano(0));
            }
        }
        """;

    /// <summary>
    /// Expects the extension with its leading dot. Lowercasing first makes ".HTML" match like
    /// ".html". Any unlisted extension, including .css and .js, gets an empty string, and a null
    /// argument throws a NullReferenceException from ToLowerInvariant.
    /// </summary>
    public static string ForExtension(string extension)
    {
        return extension.ToLowerInvariant() switch
        {
            ".html" or ".htm" => Html5Skeleton,
            ".php" => "<?php\n\n",
            ".java" => "public class Main {\n    public static void main(String[] args) {\n        \n    }\n}\n",
            _ => "",
        };
    }

    /// <summary>
    /// Created once when the class is first used, and kept in the order shown. The last argument of
    /// each entry is one of the constants above, so editing a constant changes the template that
    /// uses it.
    /// </summary>
    public static IReadOnlyList<TemplateInfo> All { get; } = new[]
    {
        new TemplateInfo("HTML-sida", "Snygg startsida med rubrik, kort och CSS",
            LanguageKind.Html, "index.html", HtmlPage),
        new TemplateInfo("PHP-sida", "HTML blandat med PHP – visas via PHP-servern",
            LanguageKind.Php, "index.php", PhpPage),
        new TemplateInfo("JavaScript", "Skript med konsol för console.log",
            LanguageKind.JavaScript, "script.js", JavaScript),
        new TemplateInfo("CSS-stilmall", "Förhandsgranskas på en exempelsida",
            LanguageKind.Css, "style.css", Css),
        new TemplateInfo("Java-program", "Klass med main – körs med F5",
            LanguageKind.Java, "Main.java", Java),
        new TemplateInfo("Tom HTML-fil", "Bara grundskalet – eller skriv ! och Tab",
            LanguageKind.Html, "sida.html", Html5Skeleton),
    };
}
