// Stand-in for the game's own types: the things on the map that the plug-in looks for.
using UnityEngine;

public class Luggage : MonoBehaviour
{
    public string displayName;

    public bool IsOpen { get; set; }

    public string GetName()
    {
        return displayName;
    }

    public Transform GetTransform()
    {
        return transform;
    }
}

// Hides its fake props (objectsToHide) until the players come close.
public class Mirage : MonoBehaviour
{
    public GameObject[] objectsToHide;
}

public class Mandrake : MonoBehaviour
{
}

public class EarlyWorm : MonoBehaviour
{
}

public class Beehive : MonoBehaviour
{
}

public class Capybara : MonoBehaviour
{
}

public class Item : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
}

// Marks one variant of a Mesa or Roots segment.
public class VariantObject : MonoBehaviour
{
}

// Marks one variant of a segment of the other biomes.
public class BiomeVariant : MonoBehaviour
{
}

namespace Peak
{
    public class JesterBells : MonoBehaviour
    {
    }
}
