/*
 * Contract for window elements: Window updates and renders each, and removes any that report
 * disposed.
 */
namespace BelriTia
{
    public interface IElement
    {
        bool IsDisposed { get; }

        void Update();

        void Render();
    }
}
