// Writes demo installed products into Mono's registry, for a run of CresusUpdater by hand
// (run as root: csharp stubs/demo-products.cs). They stand in for what the Crésus setups write.
// Compta has a newer version in stubs/catalog.txt, Salaires is up to date, Facturation is a
// demo version (a space in Version). The install IDs hold no date, or a past one.
using Microsoft.Win32;

var root = @"HKEY_LOCAL_MACHINE\Software\Quanotra\";
Registry.SetValue (root + @"Cresus\Setup", "Version", "12.0.3.1000");
Registry.SetValue (root + @"Cresus\Setup", "InstallID", "CC-4821-7730-20231231");
Registry.SetValue (root + @"Cresus Salaires\Setup", "Version", "11.5.2.100");
Registry.SetValue (root + @"Cresus Salaires\Setup", "InstallID", "CS-1093-5521");
Registry.SetValue (root + @"Cresus Facturation\Setup", "Version", "13.0.0.8 Demo");
Registry.SetValue (root + @"Cresus Facturation\Setup", "InstallID", "CF-0000-0000");
