/*
 * Names the cursor shapes the app can ask for.
 */
namespace BrivaVo.ConnectHub3.Maui.Utility;

public enum CursorIcon
{
  Wait,
  Hand,
  Arrow,
  IBeam,
  Cross,
  SizeAll,
}
