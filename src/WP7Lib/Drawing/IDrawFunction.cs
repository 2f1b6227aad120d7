/*
 * Contract for any object that draws itself with one parameterless call.
 */
namespace WP7Lib.Drawing
{
    public interface IDrawFunction
    {
        void Draw();
    }
}
