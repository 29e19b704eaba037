// Stand-in for XAMLMarkupExtensions.Base.ParentChangedNotifier and its helper: reads an inherited
// setting from a target and remembers whom to tell when the target's parent changes.
using System;
using System.Collections.Generic;
using System.Windows;

namespace XAMLMarkupExtensions.Base
{
    public class ParentChangedNotifier
    {
        private readonly DependencyObject element;
        private readonly Action<DependencyObject> onParentChanged;

        public ParentChangedNotifier(DependencyObject element, Action<DependencyObject> onParentChanged)
        {
            this.element = element;
            this.onParentChanged = onParentChanged;
        }

        public void OnParentChanged()
        {
            onParentChanged(element);
        }
    }

    public static class ParentChangedNotifierHelper
    {
        /// <summary>
        /// Gives the target's value of the property; while it has none, the target is registered
        /// once so that the action runs when its parent changes.
        /// </summary>
        public static string GetValueOrRegisterParentNotifier(DependencyObject target, DependencyProperty property, Action<DependencyObject> parentChangedAction, Dictionary<DependencyObject, ParentChangedNotifier> parentNotifiers)
        {
            string value = target.GetValue(property) as string;
            if (string.IsNullOrEmpty(value) && !parentNotifiers.ContainsKey(target))
            {
                parentNotifiers.Add(target, new ParentChangedNotifier(target, parentChangedAction));
            }
            return value;
        }
    }
}
