/*
 * Sets a static flag on the first Start, so later instances return at once and nothing else is
 * done.
 */
using UnityEngine;

namespace bigpimpin.Core
{
    public class BigPimpinBootstrap : MonoBehaviour
    {
        private static bool _initialized = false;

        void Start()
        {
            if (_initialized) return;
            _initialized = true;
        }
    }
}
