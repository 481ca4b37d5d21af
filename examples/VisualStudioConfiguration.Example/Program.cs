// Prints the Visual Studio instances installed on this machine as a JSON array.
VisualStudioConfiguration.Main.PrintJson();
