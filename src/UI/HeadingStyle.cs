/*
 * How the List Known window draws a group heading: a plain group, a group whose rows sit under
 * level sub-headings, or one of those level sub-headings.
 */
namespace DiscoverySync.UI
{
    internal enum HeadingStyle
    {
        Plain,
        Parent,
        Level
    }
}
