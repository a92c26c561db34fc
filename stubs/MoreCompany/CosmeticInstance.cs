/*
 * Stand-in for the MoreCompany mod's cosmetic component: the marker on a worn cosmetic, whose
 * renderers sit below it. The mod itself is not rebuilt.
 */
using UnityEngine;

namespace MoreCompany.Cosmetics
{
    public class CosmeticInstance : MonoBehaviour
    {
    }
}
