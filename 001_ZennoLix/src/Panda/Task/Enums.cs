/*
 * Names the kinds of playitems and the options for their transitions, image display, text effects,
 * text speed and animated attribute, all used by the Task model classes.
 */
namespace ZennoLix.Panda.Task
{
    public enum PlayitemType
    {
        Image,
        Text,
        Internal,
    }

    public enum InternalPlayitemType
    {
        Widget,
    }

    public enum TransitionType
    {
        None,
        BarWipeLeftToRight,
        BarWipeTopToButtom,
        BarWipeRightToLeft,
        BarWipeBottomToTop,
        PushLeft,
        PushTop,
    }

    public enum DisplayMode
    {
        Fill,
        Meet,
        Slice,
    }

    public enum TextEffect
    {
        None,
        Crawl,
        Scroll,
    }

    public enum TextSpeed
    {
        Slow,
        Normal,
        Fast,
    }

    public enum AnimationAttribute
    {
        NONE,
        Left,
        Top,
    }
}
