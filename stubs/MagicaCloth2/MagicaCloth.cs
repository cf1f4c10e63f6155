// Stand-in for the MagicaCloth2 cloth asset: a cloth component that simulates while enabled.
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
    }
}
