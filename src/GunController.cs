/*
 * Decides each shot's color. TakeColor returns the current color and flips it, so successive calls
 * alternate white, black, white.
 */
using UnityEngine;

namespace SolemnLamentMod
{
    // Per-player gun color toggle: shots alternate between white and black.
    public class GunController : MonoBehaviour
    {
        public bool nextIsWhite = true;   // first shot of the run is white

        public bool TakeColor()
        {
            var white = nextIsWhite;
            nextIsWhite = !nextIsWhite;
            return white;
        }
    }
}
