/*
 * Selects between a World view and a Chart view for data rendering.
 */
namespace Norvilin.Robobase.Tools.DataRender
{
    public enum ViewType
    {
        World,
        Chart,
    }
}
