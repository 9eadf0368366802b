// Stand-in for Unity's UnityEngine.RenderTexture and Graphics.Blit: a render target that is a plain pixel buffer.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height)
        {
        }

        // Null means the screen.
        public static RenderTexture active { get; set; }

        public void Release()
        {
        }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled to dest's size (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.Store(x, y, source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width]);
                }
            }
        }
    }
}
