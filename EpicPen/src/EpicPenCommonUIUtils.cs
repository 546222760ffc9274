// Namespaces of the cross-platform UI library that the renderer imports; nothing of them is used here.
namespace EpicPenCommonUIUtils
{
    public static class TransitionModule
    {
    }
}

namespace EpicPenUI
{
}
