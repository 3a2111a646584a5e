/*
 * Row model for the progress list, holding name, tip, progress, button label and colour. Its plain
 * auto-properties raise no change notifications, which is why the progress window rebinds its
 * ItemsSource to show updates. New rows start with the button hidden, no error and a green bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DRATARO
{
    public class ProgressEntity
    {
        public string Name { get; set; }

        public string Tips { get; set; }

        public double Progress { get; set; }

        public string ButtonTitle { get; set; }

        public Visibility IsShow { get; set; }

        public string mac;
        public ProgressEntity()
        {
            this.IsShow = Visibility.Hidden;
            this.isError = false;
            ProgressColor = "#09BB07";
        }

        public bool isError { get; set; }

        public string ProgressColor { get; set; }

        /// <summary>
        /// The progress window fills this queue with ten zeros for each row.
        /// </summary>
        public Queue<int> sendQueue = new Queue<int>();
        
    }
}
