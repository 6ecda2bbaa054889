using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace NorvoRo.Misc
{
    /// <summary>
    /// Changes the background of controls and grid cells temporarily and restores them once due.
    /// ParseList sets WinForms colours, so it must run on the UI thread.
    /// </summary>
    public class ColorChangeSystem
    {
        #region Private Data Holding Classes
        interface iColorChangeHolder
        {
            DateTime TheDateTime { get; set; }
            Object TheObject { get; set; }
            Color ReturnColor { get; set; }

            void SetColor(Color tColor);
        }

        /// <summary>
        /// Holds Control information for Color Change System
        /// </summary>
        public class ColorChangeControlHolder : iColorChangeHolder
        {
            private DateTime _TheDateTime = DateTime.MinValue;
            public DateTime TheDateTime { get { return _TheDateTime; } set { _TheDateTime = value; } }

            private Object _TheObject = null;
            public Object TheObject { get { return _TheObject; } set { _TheObject = value; } }

            /// <summary>
            /// If no return colour is given, the system Control colour is restored.
            /// </summary>
            private Color _ReturnColor = Color.FromKnownColor(KnownColor.Control);
            public Color ReturnColor { get { return _ReturnColor; } set { _ReturnColor = value; } }

            public ColorChangeControlHolder()
            { }
            public ColorChangeControlHolder(Control c, DateTime dt)
            {
                _TheDateTime = dt;
                _TheObject = c;
            }
            public ColorChangeControlHolder(Control c, DateTime dt, Color returncolor)
            {
                _TheDateTime = dt;
                _TheObject = c;
                _ReturnColor = returncolor;
            }

            public void SetColor(Color tColor)
            {
                // An object of any other type is skipped silently.
                Control c = TheObject as Control;
                if (c != null)
                {
                    c.BackColor = tColor;
                }
            }
        }

        /// <summary>
        /// Holds DataGridViewCell Information
        /// </summary>
        public class ColorChangeDataGridViewCellHolder : iColorChangeHolder
        {
            private DateTime _TheDateTime = DateTime.MinValue;
            public DateTime TheDateTime { get { return _TheDateTime; } set { _TheDateTime = value; } }

            private Object _TheObject = null;
            public Object TheObject { get { return _TheObject; } set { _TheObject = value; } }

            private Color _ReturnColor = Color.FromKnownColor(KnownColor.Control);
            public Color ReturnColor { get { return _ReturnColor; } set { _ReturnColor = value; } }

            public ColorChangeDataGridViewCellHolder()
            { }
            public ColorChangeDataGridViewCellHolder(DataGridViewCell c, DateTime dt)
            {
                _TheDateTime = dt;
                _TheObject = c;
            }
            public ColorChangeDataGridViewCellHolder(DataGridViewCell c, DateTime dt, Color returncolor)
            {
                _TheDateTime = dt;
                _TheObject = c;
                _ReturnColor = returncolor;
            }

            public void SetColor(Color tColor)
            {
                DataGridViewCell cell = TheObject as DataGridViewCell;
                if (cell != null)
                {
                    cell.Style.BackColor = tColor;
                }
            }
        }
        #endregion

        #region Class Variables
        /// <summary>
        /// There is no de-duplication. Pushing the same object twice queues two holders, and the
        /// earlier one restores the colour while the later change is still pending.
        /// </summary>
        private List<iColorChangeHolder> ColorChanged = new List<iColorChangeHolder>();
        #endregion

        /// <summary>
        /// This drops pending holders without restoring them, so those objects keep their current
        /// colour.
        /// </summary>
        public void ClearList()
        {
            ColorChanged.Clear();
        }

        /// <summary>
        /// Pushes any object that has a overloaded BackColor property that can be set
        /// onto the list - having it turn back to normal in a second. Use the other
        /// overloaded function to customize the DateTime that the cell should push on,
        /// and the next calls should be made by timer.
        /// </summary>
        /// <param name="c">Any object that has a BackColor property</param>
        public void PushColorChange(Object c)
        {
            // Due times use local time, so a clock change shifts when the colour is restored.
            PushColorChange(c, DateTime.Now.AddSeconds(1));
        }
        /// <summary>
        /// Pushes any object that has a overloaded BackColor property that can be set
        /// onto the list. Use the other overloaded function to create the object, set the
        /// before color on creation, before pushing onto the list. This is useful for instances
        /// where you want to set a color that isn't system control, push onto the list, and
        /// have it come out after the user has a chance to see what the color was changed to. For
        /// this particular function, it's best to use with a System.Windows.Forms.Timer set at a 
        /// higher refresh rate than 1 second (a good high bar would be 50 milliseconds) to ensure
        /// a nice update in the interface.
        /// </summary>
        /// <param name="c">Any object that's overloaded BackColor is assignable</param>
        /// <param name="dt">The Date and Time that the color should be popped off the back</param>
        public void PushColorChange(Object c, DateTime dt)
        {
            PushColorChange(c, dt, Color.FromKnownColor(KnownColor.Control));
        }
        /// <summary>
        /// Pushes any object that has a overloaded BackColor property that can be set
        /// onto the list. Use the other overloaded function to create the object, set the
        /// before color on creation, before pushing onto the list. This is useful for instances
        /// where you want to set a color that isn't system control, push onto the list, and
        /// have it come out after the user has a chance to see what the color was changed to. For
        /// this particular function, it's best to use with a System.Windows.Forms.Timer set at a 
        /// higher refresh rate than 1 second (a good high bar would be 50 milliseconds) to ensure
        /// a nice update in the interface.
        /// </summary>
        /// <param name="c">Any object that's overloaded BackColor is assignable</param>
        /// <param name="ReturnColor">How to set the object back to once aged.</param>
        public void PushColorChange(Object c, Color ReturnColor)
        {
            PushColorChange(c, DateTime.Now.AddSeconds(1), ReturnColor);
        }
        /// <summary>
        /// Pushes any object that has a overloaded BackColor property that can be set
        /// onto the list. Use the other overloaded function to create the object, set the
        /// before color on creation, before pushing onto the list. This is useful for instances
        /// where you want to set a color that isn't system control, push onto the list, and
        /// have it come out after the user has a chance to see what the color was changed to.
        /// </summary>
        /// <param name="c">Object with overloaded BackColor property</param>
        /// <param name="dt">DateTime to allow the control to stay in this Color</param>
        /// <param name="ReturnColor">How to set the object back to once aged</param>
        public void PushColorChange(Object c, DateTime dt, Color ReturnColor)
        {
            // The default highlight colour is Green.
            ExplicitSetColorChange(c, dt, ReturnColor, Color.Green);
        }
        /// <summary>
        /// Allow the user to set the Color that the object is set to explicitly; what the on time in the 
        /// ColorChangeSystem should be; and the color to set back at the end of the move.
        /// </summary>
        /// <param name="o">A Control or a DataGridViewCell</param>
        /// <param name="dt">When the color should be set back</param>
        /// <param name="ReturnColor">The color to set back once aged</param>
        /// <param name="SetColor">The color to set now</param>
        public void ExplicitSetColorChange(Object o, DateTime dt, Color ReturnColor, Color SetColor)
        {
            // An object that is neither a Control nor a DataGridViewCell gets no colour and is not
            // queued.
            Control c = o as Control;
            DataGridViewCell d = o as DataGridViewCell;
            if(c != null)
            {
                c.BackColor = SetColor;
                ColorChanged.Add(new ColorChangeControlHolder(c, dt, ReturnColor));
            }
            else if(d != null)
            {
                d.Style.BackColor = SetColor;
                ColorChanged.Add(new ColorChangeDataGridViewCellHolder(d, dt, ReturnColor));
            }
        }

        /// <summary>
        /// This determines if any "object" that was added to the list has aged, and if it has, pops it off the list
        /// and sets the color back. This function should be caled on a timer every refresh cycle to determine if
        /// the button, display, etc needs to be updated and reset.
        /// </summary>
        public void ParseList()
        {
            // Now is captured once, so every holder is compared against the same instant.
            DateTime Now = DateTime.Now;
            // Due holders are collected separately because removing from ColorChanged inside its
            // foreach would throw InvalidOperationException.
            List<iColorChangeHolder > ToRemove = new List<iColorChangeHolder>();

            foreach (iColorChangeHolder cch in ColorChanged)
            {
                if (Now >= cch.TheDateTime)
                {
                    cch.SetColor(cch.ReturnColor);
                    ToRemove.Add(cch);
                }
            }

            foreach (iColorChangeHolder cch in ToRemove)
            {
                // The holders do not override Equals, so this removes that exact holder instance.
                ColorChanged.Remove(cch);
            }
        }
    }
}
