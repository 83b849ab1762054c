using System.Net;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Platform;
using BrivaVo.ConnectHub3.Maui.Utility;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Primitives;

#if IOS || MACCATALYST
using Microsoft.Maui.Handlers;
using UIKit;
#endif

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

public interface IIPAddressInputForm : IView
{
  IPAddress IPAddress { get; set; }
  bool IsReadOnly { get; set; }
  double FormSize { get; set; }
  double DotSize { get; set; }
  double SegmentFontSize { get; set; }
  double SegmentHeight { get; set; }
  double SegmentWidth { get; set; }
  double SegmentPadding { get; set; }
  bool IsFocusedFirstSegment { get; set; }
}
