// Stand-in for TextMesh Pro: filled in as the plug-in's files come into the build.
namespace TMPro
{
}
