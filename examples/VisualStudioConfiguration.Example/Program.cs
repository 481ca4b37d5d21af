// Prints the Visual Studio instances found under SETUP_INSTANCES_DIR as a JSON array.
VisualStudioConfiguration.Main.PrintJson();
