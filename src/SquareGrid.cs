using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A button inside a row, in the row image's coordinates.
/// </summary>
class ItemButton
{
    private Rectangle rectangle;
    private string text = string.Empty;
    private Size size;
    private bool pressed;
    private bool drawnPressed;

    public void SetRectangle(Rectangle value)
    {
        rectangle = value;
    }

    public Rectangle GetRectangle()
    {
        return rectangle;
    }

    public void SetText(string value)
    {
        text = value;
    }

    public string GetText()
    {
        return text;
    }

    public void SetSize(Size value)
    {
        size = value;
    }

    public Size GetSize()
    {
        return size;
    }

    public void SetPressed(bool value)
    {
        pressed = value;
    }

    public bool IsPressed()
    {
        return pressed;
    }

    /// <summary>
    /// True when the pressed state changed since the row image was last drawn.
    /// </summary>
    public bool NeedRebuildBoundImage()
    {
        return pressed != drawnPressed;
    }

    public void SetDrawn()
    {
        drawnPressed = pressed;
    }
}

/// <summary>
/// One row of a SquareGrid. Its draw function lays the row out, fills its buttons, areas and
/// hosted control, and paints it into a cached image.
/// </summary>
class ClientDisplay
{
    public delegate void RenderDisplay(
              int width, bool draw, bool layout, bool pressed, List<ItemButton> buttons, List<Rectangle> areas,
              ref Bitmap image, object data, bool refresh, ref Rectangle bounds, ref Control control);

    private object data;
    private object tag;
    private RenderDisplay render;
    private Rectangle bounds;
    private Bitmap image;
    private Control control;
    private List<ItemButton> buttons = new List<ItemButton>();
    private List<Rectangle> areas = new List<Rectangle>();
    private bool pressed;

    public ClientDisplay(object data, object tag)
    {
        this.data = data;
        this.tag = tag;
    }

    public object GetTag()
    {
        return tag;
    }

    public void SetDrawFunction(RenderDisplay function)
    {
        render = function;
    }

    public Rectangle GetBounds()
    {
        return bounds;
    }

    public int GetTop()
    {
        return bounds.Y;
    }

    /// <summary>
    /// Moves the row, and its hosted control with it.
    /// </summary>
    public void SetTop(int top)
    {
        if (control != null)
        {
            control.Top += top - bounds.Y;
        }
        bounds.Y = top;
    }

    public Control GetControl()
    {
        return control;
    }

    public Bitmap GetImage()
    {
        return image;
    }

    public List<ItemButton> GetButtons()
    {
        return buttons;
    }

    public void SetPressed(bool value)
    {
        pressed = value;
    }

    /// <summary>
    /// Draws the row at the given top. Layout runs when asked and on the first draw at a new width;
    /// refresh repaints a row whose image is cached.
    /// </summary>
    public void UpdateDisplayGrid(int width, int top, bool layout, bool refresh)
    {
        SetTop(top);
        if (render == null) return;
        layout = layout || bounds.Width != width;
        render(width, true, layout, pressed, buttons, areas, ref image, data, refresh, ref bounds, ref control);
        foreach (ItemButton button in buttons)
        {
            button.SetDrawn();
        }
    }
}

/// <summary>
/// Owner-drawn list of rows, stacked from the first row's top. Dragging scrolls the rows when
/// they are taller than the control; a tap on a row's button, a single tap and a double tap on a
/// row each reach their own handler.
/// </summary>
class SquareGrid : Control
{
    public const int DISPLAY_PADDING = 4;
    public const int CORNER_SIZE = 8;
    // On a high-resolution screen, images show at full size.
    public static readonly bool _IsHighQualityImage = Screen.PrimaryScreen.Bounds.Width >= 480;

    private List<ClientDisplay> items = new List<ClientDisplay>();
    private Action<ClientDisplay, ItemButton> buttonClicked;
    private Action<ClientDisplay> itemDoubleClicked;
    private Action<ClientDisplay> itemClicked;
    private Timer clickTimer;
    private ClientDisplay pendingClick;
    private ClientDisplay pressedItem;
    private ItemButton pressedButton;
    private Point downPoint;
    private int downTop;
    private bool dragging;

    public SquareGrid(Color background)
    {
        BackColor = background;
        DoubleBuffered = true;
        // A single tap counts only once the double-tap time has passed without a second tap.
        clickTimer = new Timer();
        clickTimer.Interval = SystemInformation.DoubleClickTime;
        clickTimer.Tick += new EventHandler(ClickTimer_Tick);
    }

    public void SelectedItemChange(Action<ClientDisplay, ItemButton> handler)
    {
        buttonClicked = handler;
    }

    public void ItemDoubleClicked(Action<ClientDisplay> handler)
    {
        itemDoubleClicked = handler;
    }

    public void ItemClicked(Action<ClientDisplay> handler)
    {
        itemClicked = handler;
    }

    public void AddClient(ClientDisplay item)
    {
        items.Add(item);
        Invalidate();
    }

    public void RemoveItem(ClientDisplay item)
    {
        items.Remove(item);
        Invalidate();
    }

    public void Clear()
    {
        items.Clear();
        Invalidate();
    }

    /// <summary>
    /// The live list: rows leave it as they are removed.
    /// </summary>
    public List<ClientDisplay> GetAllItems()
    {
        return items;
    }

    /// <summary>
    /// Hosts a row's control as a child, placed by the row's draw function.
    /// </summary>
    public void AddControl(Control control)
    {
        if (!Controls.Contains(control))
        {
            Controls.Add(control);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (items.Count == 0) return;
        ScrollTo(items[0].GetTop());
        int top = items[0].GetTop();
        foreach (ClientDisplay item in items.ToArray())
        {
            // A row is drawn again only for a new width; its cached image serves otherwise.
            if (item.GetImage() == null || item.GetBounds().Width != Width)
            {
                item.UpdateDisplayGrid(Width, top, false, false);
            }
            else
            {
                item.SetTop(top);
            }
            if (item.GetImage() != null)
            {
                e.Graphics.DrawImage(item.GetImage(), 0, top);
            }
            top += item.GetBounds().Height;
        }
    }

    /// <summary>
    /// Sets the first row's top, kept between 0 and the top that shows the last row at the bottom
    /// of the part of the control that its parent shows.
    /// </summary>
    private void ScrollTo(int top)
    {
        int height = 0;
        foreach (ClientDisplay item in items)
        {
            height += item.GetBounds().Height;
        }
        int visible = Parent != null ? Math.Min(Height, Parent.ClientSize.Height - Top) : Height;
        items[0].SetTop(Math.Max(Math.Min(0, visible - height), Math.Min(0, top)));
    }

    private ClientDisplay ItemAt(int y)
    {
        return items.Find(item => y >= item.GetTop() && y < item.GetTop() + item.GetBounds().Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        downPoint = e.Location;
        downTop = items.Count > 0 ? items[0].GetTop() : 0;
        dragging = false;
        pressedItem = ItemAt(e.Y);
        if (pressedItem == null) return;
        pressedButton = pressedItem.GetButtons().Find(b => b.GetRectangle().Contains(e.X, e.Y - pressedItem.GetTop()));
        SetPressed(true);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button != MouseButtons.Left || items.Count == 0) return;
        if (!dragging && Math.Abs(e.Y - downPoint.Y) <= DISPLAY_PADDING * 2) return;
        // A drag releases the pressed row and scrolls instead.
        if (!dragging)
        {
            SetPressed(false);
            pressedItem = null;
            dragging = true;
        }
        ScrollTo(downTop + e.Y - downPoint.Y);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        ClientDisplay item = pressedItem;
        ItemButton button = pressedButton;
        if (item == null) return;
        SetPressed(false);
        pressedItem = null;
        if (button != null)
        {
            if (button.GetRectangle().Contains(e.X, e.Y - item.GetTop()) && buttonClicked != null)
            {
                buttonClicked(item, button);
            }
        }
        else if (clickTimer.Enabled && pendingClick == item)
        {
            clickTimer.Enabled = false;
            pendingClick = null;
            if (itemDoubleClicked != null) itemDoubleClicked(item);
        }
        else
        {
            // A tap on another row ends the wait of the row tapped before.
            ClickTimer_Tick(clickTimer, EventArgs.Empty);
            pendingClick = item;
            clickTimer.Enabled = true;
        }
        Invalidate();
    }

    private void ClickTimer_Tick(object sender, EventArgs e)
    {
        clickTimer.Enabled = false;
        ClientDisplay item = pendingClick;
        pendingClick = null;
        if (item != null && itemClicked != null)
        {
            itemClicked(item);
        }
        Invalidate();
    }

    /// <summary>
    /// Presses or releases the tapped button, or else the tapped row, and redraws that row.
    /// </summary>
    private void SetPressed(bool pressed)
    {
        if (pressedItem == null) return;
        if (pressedButton != null)
        {
            pressedButton.SetPressed(pressed);
        }
        else
        {
            pressedItem.SetPressed(pressed);
        }
        pressedItem.UpdateDisplayGrid(Width, pressedItem.GetTop(), false, pressedButton == null);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            clickTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
