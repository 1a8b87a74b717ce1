namespace CameraFX
{
    /**
     * Effect: Film 3
     */
    public class EffectFilm3 : EffectFilm1
    {
        /// <summary>
        /// Faded film: blacks are lifted and contrast lowered, e.g. (200, 100, 50) becomes (188, 105, 60).
        /// </summary>
        public EffectFilm3() : base("Film 3", "/images/effect_film3.jpg", new[] { 0.75, 0.75, 0.7 }, new[] { 0.15, 0.12, 0.1 })
        {
        }
    }
}
