namespace Dispatch
{
    // A running frame pump; while inactive it pulses once a second instead of every frame.
    internal interface IFramePump
    {
        void SetActive(bool value);
    }
}
