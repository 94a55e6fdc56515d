/*
 * Lets a WinUI element accept dragged CSV files and hands their paths to a callback. RegisterDrop
 * turns on AllowDrop and attaches two handlers. The DragOver handler offers Copy when at least one
 * dragged storage item is a .csv file. The Drop handler collects every .csv path. The handler pair
 * is stored in a static dictionary keyed by element, so UnRegisterDrop can later detach those
 * exact delegates.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using System.IO;
using System;
using System.Collections.Generic;
using JalveDex.Models;

namespace JalveDex
{
    public static class DragDropHelper
    {
        // 已注册的 DragOver/Drop 处理程序：取消注册时移除
        private static readonly Dictionary<UIElement, (DragEventHandler DragOver, DragEventHandler Drop)> RegisteredHandlers = new();

        /// <summary>
        /// 注册拖拽事件：拖入的内容包含 CSV 文件时允许复制，
        /// 放下时把所有 CSV 文件路径传给 onCsvDropped 回调。
        /// </summary>
        public static void RegisterDrop(UIElement element, Action<List<string>> onCsvDropped, Action<object> contentOnInternalDrop = null, string key = null)
        {
            // 允许接收拖拽
            element.AllowDrop = true;

            // DragOver 处理：检查是否包含文件并且扩展名是否允许
            DragEventHandler dragOver = async (sender, e) =>
                {
                    if (!e.DataView.Contains(StandardDataFormats.StorageItems))
                    {
                        e.AcceptedOperation = DataPackageOperation.None;
                        return;
                    }

                    // The deferral keeps the drag event open across the await, so the
                    // AcceptedOperation set afterwards still takes effect.
                    var deferral = e.GetDeferral();
                    var items = await e.DataView.GetStorageItemsAsync();
                    var hasCsv = false;
                    foreach (var item in items)
                    {
                        // The extension check ignores case, so "data.CSV" matches. Folders fail
                        // the StorageFile test and are skipped.
                        if (item is StorageFile file && Path.GetExtension(file.Name).Equals(".csv", StringComparison.OrdinalIgnoreCase))
                        {
                            hasCsv = true;
                            // One match is enough to accept the drag, so the loop stops early.
                            break;
                        }
                    }

                    e.AcceptedOperation = hasCsv ? DataPackageOperation.Copy : DataPackageOperation.None;
                    deferral.Complete();
                };

            // Drop 处理：收集所有 CSV，然后调用回调
            DragEventHandler drop = async (sender, e) =>
            {
                if (e.DataView.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await e.DataView.GetStorageItemsAsync();
                    var list = new List<string>();
                    foreach (var item in items)
                    {
                        if (item is StorageFile file && Path.GetExtension(file.Name).Equals(".csv", StringComparison.OrdinalIgnoreCase))
                        {
                            // Path is the full file-system path of the dropped file.
                            list.Add(file.Path);
                        }
                    }

                    // 如果列表不为空，则调用 onCsvDropped 回调
                    if (list.Count > 0)
                    {
                        // The null-conditional call means a null onCsvDropped is ignored.
                        onCsvDropped?.Invoke(list);
                    }
                }
            };

            element.DragOver += dragOver;
            element.Drop += drop;
            // Indexer assignment overwrites any earlier entry for the same element.
            RegisteredHandlers[element] = (dragOver, drop);
        }

        public static void UnRegisterDrop(UIElement element)
        {
            element.AllowDrop = false;
            // Remove returns false for an element that was never registered, so nothing is
            // detached in that case, but AllowDrop is still cleared above.
            if (RegisteredHandlers.Remove(element, out var handlers))
            {
                element.DragOver -= handlers.DragOver;
                element.Drop -= handlers.Drop;
            }
        }
    }
}
