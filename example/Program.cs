// Primer: dotnet run --project example -- <serijski broj> <fajl.pdf> [hPozicija vPozicija strana razlog lokacija]
using System;
using static ClassCyroRixPdfSign.ClassCyroRixPdfSign;

// Optional arguments overwrite the library's static settings; args[0] and args[1] are always
// required.
if (args.Length > 2)
{
    hPozicija = int.Parse(args[2]);
}
if (args.Length > 3)
{
    vPozicija = int.Parse(args[3]);
}
if (args.Length > 4)
{
    strana = int.Parse(args[4]);
}
if (args.Length > 5)
{
    razlog = args[5];
}
if (args.Length > 6)
{
    lokacija = args[6];
}
// The certificate is selected first because SignPdf signs with the currently selected one.
Console.WriteLine(GetCertBySernum(args[0]));
Console.WriteLine(SignPdf(args[1]));
