using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.ComponentModel;

namespace NorvoRo
{
  /// <summary>
  /// This class gets messy because of Reflection.  It essentially handles the passing
  /// of a GUI Window to a GUI Window "container".  This is useful for extending the 
  /// functionality of the Rx Container.
  /// </summary>
  public class RxIntegration 
  {
    #region Public Variables
    /// <summary>
    /// Static stored the Live-View (non-MDI mode) executable MainForm for listeners... if needed
    /// </summary>
    public static Form LiveViewForm = null;
    /// <summary>
    /// Static stored the U-View (MDI Mode) Executable MainForm for listeners... if needed
    /// </summary>
    public static Form UViewForm = null;
    #endregion

    #region Private Variables
    /// <summary>
    /// If this form is to be filled with controls, how should they be positioned on the UI?
    /// </summary>
    private static MdiClient MiniWindow = null;
    #endregion

    #region Public Methods
    /// <summary>
    /// Determine the filepath of the Live-View or U-View Executable File
    /// </summary>
    public const string UViewLocation = @"C:\Program Files\Northwind Metering\U-View\U-View.exe";
    public const string LiveViewLocation = @"C:\Program Files\Northwind Metering\Live-View\Live-View.exe";

    /// <summary>
    /// Use this property to retrieve the references to what may be the live
    /// tabular view form
    /// </summary>
    public Form RxParentForm
    {
      get
      {
        // Both forms are static, so every instance with the same DoUView shares one parent form.
        return (DoUView) ? UViewForm : LiveViewForm;
      }
      set
      {
        if (DoUView)
          UViewForm = value;
        else
          LiveViewForm = value;
      }
    }
    public bool DoUView = false;

    #endregion

    #region Private Variables
    /// <summary>
    /// Name of the tab to be added in the callee (U-View/Live-View) UI
    /// </summary>
    private string TabName = "Custom Window";
    /// <summary>
    /// This "form" will be the form injected into the MdiParent "form" that is the tabbed view MainForm in the callee UI
    /// </summary>
    private Form NewPage = null;
    #endregion


    #region Constructors

    /// <summary>
    /// Inits integration by finding the window and injecting a tab.
    /// </summary>
    /// <param name="TheNewPage">The form to insert</param>
    /// <param name="TheTabName">The tab name to display</param>
    /// <param name="TheDoUView">True to integrate with U-View, false for Live-View</param>
    public RxIntegration(Form TheNewPage, string TheTabName, bool TheDoUView)
    {
      this.NewPage = TheNewPage;
      this.TabName = TheTabName;
      // DoUView must be set before GetLiveViewForm, because it picks which static slot is read and
      // filled.
      this.DoUView = TheDoUView;

      GetLiveViewForm(DoUView);
      // An existing parent form is reused, so each new instance adds another button to the same
      // toolstrip.
      this.InjectTab(RxParentForm);
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Finds the ToolStrip to add the tab to and inserts a button for the new page.
    /// </summary>
    /// <param name="mf"></param>
    private void InjectTab(Form mf)
    {
      //here the hard part begins....precisely inject our control

      int addedheight = 0;
      Control toolStripControl = null;
      // Expects a ContainerControl whose first child is a UserControl; otherwise AllTabPages is
      // null or Controls[0] throws.
      if (mf != null)
      {
        RxParentForm = mf;
        // GetType() comparisons match exact types only; subclasses are not recognised.
        foreach (Control c in mf.Controls)
        {
          //enter through the forms controls( we only have 1 count = 1 container )
          if (c.GetType() == typeof(ContainerControl))
          {
            // we are in the container
            UserControl AllTabPages = c.Controls[0] as UserControl;

            //now scan the top container( there are few UserControls that cointain the hole upper toolbar containing all the toolbars )
            foreach (Control ff in AllTabPages.Controls)
            {
              // we are in a group of toolbars
              ToolStrip toolStrip = ff as ToolStrip;
              if (toolStrip != null)
              {
                // we found the toolstrip, create a new toolstrip item based on an existing one                
                ToolStripButton newTsb = new ToolStripButton(this.TabName);
                newTsb.Click += new EventHandler(tsb_Click);
                newTsb.Font = toolStrip.Items[0].Font;
                // Requires at least two items: Items[0] supplies the font and the button goes in
                // at index 2.
                toolStrip.Items.Insert(2, newTsb);

                // how big are we?
                addedheight = newTsb.Height + 1;
                toolStrip.Height += addedheight;

                //no continue the scanning, do not add an UserControl again if already added
                toolStripControl = ff;

                // Only the first ToolStrip gets a button. Controls earlier in the collection are
                // moved down by the same height below.
                break;
              }
            }
            // now scan for other UserControls (the SITE ANALYSIS part) above our toolbar from bottom to up
            // here we have to add an amount of vertical space = vspace as well
            foreach (Control ff in AllTabPages.Controls)
            {
              // we encountered an upper userControl ?
              if (ff == toolStripControl)
                // + we have to leave this loop (not to add an additional space for the rest of the usercontrols)
                break;
              //we have to add some extra space
              if (addedheight != 0)
              {
                // position it farther
                ff.Top += addedheight;
              }
            }
            // add extra height to main user cntrol as well            
            AllTabPages.Height += addedheight;
          }
          else if (c.GetType() == typeof(MdiClient))
          {
            // this is the secondary window client - used as output for all other windows
            MiniWindow = (MdiClient)c;
          }
        }
      }
    }

    /// <summary>
    /// New code for opening
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    void tsb_Click(object sender, EventArgs e)
    {
      // Each click re-embeds the same NewPage as an MDI child filling the parent. Setting
      // MdiParent requires the parent to be an MDI container.
      if (RxParentForm != null)
      {
        // the parts here about activating the mdiWindow are a little improvised
        // here we take advantage of the fact that our UV is also an MdiWindow
        // another possibility can be to get an object reference to MdiClient control, which
        // is much more messy I've tested it, works, but includes many reference problems

        NewPage.FormBorderStyle = FormBorderStyle.None;
        NewPage.TopLevel = false;
        
        // Identify ownership
        NewPage.MdiParent = RxParentForm;
        NewPage.Dock = DockStyle.Fill;

        NewPage.Visible = true;
        // now simply activate the form (you can resize will be resized accoring to parent's size)
        NewPage.Activate();
      }
    }

    
    /// <summary>
    /// Reflection method to by-pass compile an instance of the Form we want
    /// </summary>
    private Form GetLiveViewForm(bool DoUView)
    {
      // Creates the form only when none is stored. Activator needs a public parameterless
      // constructor on the found type.
      if (RxParentForm == null)
      {
        // Here we search for Rx Main Executable
        Type classtype = LoadAllLiveViewAssemblies(AppDomain.CurrentDomain, (DoUView) ? UViewLocation : LiveViewLocation, DoUView);
        if (classtype != null)
        {
          // by this time I already found the form
          object theForm = Activator.CreateInstance(classtype);

          RxParentForm = (Form)theForm;
        }

      }
      return RxParentForm;
    }

    /// <summary>
    /// Gets all the assembly NAMES for the application directory.  For a desktop application, this might just
    /// be the first .dll.  For a web app...?
    /// </summary>
    private static AssemblyName[] GetAllAssemblyNamesFromDirectory(string SearchDirectory)
    {
      List<AssemblyName> assemblies = new List<AssemblyName>();
      // A missing directory gives an empty array. Files that are not .NET assemblies are skipped,
      // and other load errors propagate.
      if (Directory.Exists(SearchDirectory))
      {
        string[] files = Directory.GetFiles(SearchDirectory);
        foreach (string file in files)
        {
          try
          {
            AssemblyName an = AssemblyName.GetAssemblyName(file);
            assemblies.Add(an);
          }
          catch (BadImageFormatException) { }
        }
      }
      return assemblies.ToArray();
    }

    #endregion

    #region Public Static Methods

    /// <summary>
    /// Ideally we want to be running Live-View, so we can mod that and really maximize our
    /// options of the tabbed view.
    /// </summary>
    /// <returns></returns>
    public static Type LoadAllLiveViewAssemblies(AppDomain TheDomain, string FullLiveViewExecutablePath, bool DoUView)
    {
      Type ret = null;
      // All the hard coded garbage
      string liveviewname = (DoUView) ? "U-View" : "Live-View";
      string startingpoint = (DoUView) ? "SiteAnalyzer.MainForm" : "G3Live.MainForm";
      // The fallback always points at the Live-View executable under Program Files, in both modes.
      string defaultexepath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), @"Northwind Metering\Live-View\Live-View.exe");
                        

      FileInfo f = new FileInfo(FullLiveViewExecutablePath);
      if (!f.Exists)
        f = new FileInfo(defaultexepath);

      if (f.Exists)
      {
        Assembly[] AssembliesLoadedIntoCurrentDomain = TheDomain.GetAssemblies();
        string liveviewdirectory = f.DirectoryName;
        AssemblyName[] AssemblyNamesInLiveViewDirectory = GetAllAssemblyNamesFromDirectory(liveviewdirectory);

        // Loads every assembly in the directory into the domain, last file first, and any Load
        // failure propagates. Only the assembly named liveviewname is searched for the start form,
        // ignoring case.
        for (int q = AssemblyNamesInLiveViewDirectory.Length - 1; q >= 0; q--)
        {
          AssemblyName assemblynametoload = AssemblyNamesInLiveViewDirectory[q];

          Assembly theassembly = TheDomain.Load(assemblynametoload);
          if (assemblynametoload.Name == liveviewname)
          {
            Type t = theassembly.GetType((startingpoint), false/*throwonerror*/, true/*ignorecase*/);
            if (t != null)
              ret = t;
          }
        }
        
      }
      return ret;
    }

    #endregion

  }
}
