/*
 * Target platforms, each pinned to an explicit integer value from 0 to 3.
 */
namespace DouyinInteraction.Core.Platforms;

public enum PlatformKind
{
    DouyinEcommerce = 0,
    DouyinLocal = 1,
    Hudiehao = 2,
    KuaishouEcommerce = 3,
}
