// Stand-in for the game's assembly: filled in as the plug-in's files come into the build.
