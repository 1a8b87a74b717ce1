namespace CameraFX
{
    /**
     * Effect: Film 2
     */
    public class EffectFilm2 : EffectFilm1
    {
        /// <summary>
        /// Cool film: blue is lifted and red held back, e.g. (200, 100, 50) becomes (170, 100, 70).
        /// </summary>
        public EffectFilm2() : base("Film 2", "/images/effect_film2.jpg", new[] { 0.85, 0.95, 1.15 }, new[] { 0.0, 0.02, 0.05 })
        {
        }
    }
}
