/*
 * Provides a Key attached property for XAML elements. Setting a non-empty key records the element
 * through a weak reference and sets its text from LocalizedStrings.Get. RefreshAll, called after a
 * language change, prunes collected elements and re-applies the current key's text to each live
 * one.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelvaTo;

public static class Localize
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(Localize), new PropertyMetadata(null, OnKeyChanged));

    private static readonly List<WeakReference<DependencyObject>> TrackedElements = new List<WeakReference<DependencyObject>>();
    private static readonly object TrackedElementsLock = new object();

    public static string? GetKey(DependencyObject obj)
    {
        return (string)obj.GetValue(KeyProperty);
    }

    public static void SetKey(DependencyObject obj, string? value)
    {
        obj.SetValue(KeyProperty, value);
    }

    private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null or empty key neither tracks the element nor changes its text.
        if (!(e.NewValue is string key) || string.IsNullOrEmpty(key)) return;

        // Track the element so it can be refreshed when language changes
        lock (TrackedElementsLock)
        {
            // A weak reference keeps tracking from holding pages alive after they are closed.
            TrackedElements.Add(new WeakReference<DependencyObject>(d));
        }

        // Apply initial text
        ApplyText(d, key);
    }

    /// <summary>
    /// Branch order matters: ContentDialog is tested before ContentControl because it derives from
    /// it, so a dialog gets its Title set, not its Content. Elements matching no branch are left
    /// unchanged.
    /// </summary>
    private static void ApplyText(DependencyObject d, string key)
    {
        string text = LocalizedStrings.Get(key);
        // Set the appropriate property based on control type
        if (d is TextBox textBox) textBox.PlaceholderText = text;
        else if (d is PasswordBox pwd) pwd.PlaceholderText = text;
        else if (d is TextBlock txt) txt.Text = text;
        else if (d is MenuFlyoutItem flyoutItem) flyoutItem.Text = text;
        else if (d is ContentDialog contentDialog) contentDialog.Title = text;
        else if (d is ContentControl contentControl) contentControl.Content = text;
    }

    internal static void RefreshAll()
    {
        // Live targets are copied into this list so the lock is not held while UI properties are
        // set.
        List<DependencyObject> aliveElements = new List<DependencyObject>();

        lock (TrackedElementsLock)
        {
            // Remove dead references and collect alive elements
            TrackedElements.RemoveAll(weakRef => !weakRef.TryGetTarget(out _));

            foreach (WeakReference<DependencyObject> weakRef in TrackedElements)
            {
                if (weakRef.TryGetTarget(out DependencyObject? element))
                {
                    aliveElements.Add(element);
                }
            }
        }

        // Refresh outside the lock to avoid deadlock
        foreach (DependencyObject element in aliveElements)
        {
            // The key is read again, so an element whose key changed since tracking shows the new
            // key's text.
            string? key = GetKey(element);
            if (!string.IsNullOrEmpty(key))
            {
                ApplyText(element, key);
            }
        }
    }
}
