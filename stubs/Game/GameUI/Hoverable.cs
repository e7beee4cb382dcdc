// Stand-in for the game's Hoverable interface: what the crosshair shows over an object.
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
