/*
 * Runs an endless loop that takes popups from a concurrent queue and shows them on this page one
 * after another, polling once a second when nothing can be shown.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using System.Collections.Concurrent;
using CommunityToolkit.Maui.Core;
using BrivaVo.ConnectHub3.Maui.Models;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class MainPage : ContentPage
{
    async Task ShowPopup()
    {
        while (true)
        {
            // Waits while nowPopup is non-null or the queue is empty, rechecking every second.
            while (this.nowPopup != null || popupQueue.Count == 0)
            {
                await Task.Delay(1000);
            }

            if (popupQueue.TryDequeue(out var popup) && popup!=null)
            {
                await this.ShowPopupAsync(popup);
                await popup.CloseAsync();
            }

            popup = null;
        }
    }
}
