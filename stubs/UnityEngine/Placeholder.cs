// Stand-in for Unity's engine: filled in as the plug-in's files come into the build.
namespace UnityEngine
{
}
