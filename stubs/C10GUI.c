/* Stand-in for the vendor's C10GUI.dll, the measuring device's GUI: a grey dialog with a black
 * screen, an LCD child with Setup and Switch buttons that shows the packets as bars, a popup,
 * and the event and switch callbacks. Its windows live in the Windows stand-in (win32.c). Each
 * export writes one line to stderr. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define WS_POPUP 0x80000000
#define WS_CHILD 0x40000000
#define WS_VISIBLE 0x10000000
#define WS_CAPTION 0x00C00000
#define WS_SYSMENU 0x00080000
#define WM_LBUTTONUP 0x0202
#define GREY 0xC0C0C0
#define BLACK 0x000000

typedef intptr_t (*WndProc)(intptr_t hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam);

/* from win32.c */
intptr_t CreateStubWindow(const char *className, int style, int x, int y, int width, int height,
                          intptr_t parent, WndProc proc);
int DestroyWindow(intptr_t hwnd);
int IsWindow(intptr_t hwnd);
uint32_t *GetStubPixels(intptr_t hwnd, int *width, int *height);

static void (*eventCallback)(int e);
static void (*switchCallback)(int a, int b);
static intptr_t owner, dialog, lcd, setupButton, switchButton, popup;
static unsigned char electrical[63], temperature[63];
static int packets, page;

static void Fill(intptr_t hwnd, int x, int y, int width, int height, uint32_t colour)
{
    int w, h, row, col;
    uint32_t *pixels = GetStubPixels(hwnd, &w, &h);
    for (row = y; row < y + height && row < h; row++)
        for (col = x; col < x + width && col < w; col++)
            pixels[row * w + col] = colour;
}

/* One bar a byte, 5 px wide every 7 px, byte / 2 px high above the base row. */
static void Bars(const unsigned char *packet, int base, uint32_t colour)
{
    int i;
    for (i = 0; i < 63; i++)
        Fill(lcd, 8 + 7 * i, base - packet[i] / 2, 5, packet[i] / 2, colour);
}

static void PaintLcd(void)
{
    Fill(lcd, 0, 0, 480, 320, BLACK);
    Bars(electrical, 180, 0x00FF00);
    Bars(temperature, 312, 0xFF8000);
}

static intptr_t Proc(intptr_t hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam);

static void MakeLcd(void)
{
    lcd = CreateStubWindow("Static", WS_CHILD | WS_VISIBLE, 20, 14, 480, 320, dialog, Proc);
    setupButton = CreateStubWindow("Button", WS_CHILD | WS_VISIBLE, 8, 8, 64, 24, lcd, Proc);
    switchButton = CreateStubWindow("Button", WS_CHILD | WS_VISIBLE, 408, 8, 64, 24, lcd, Proc);
    Fill(setupButton, 0, 0, 64, 24, GREY);
    Fill(switchButton, 0, 0, 64, 24, GREY);
    PaintLcd();
}

static void MakeDialog(void)
{
    dialog = CreateStubWindow("#32770", (int)(WS_POPUP | WS_CAPTION | WS_SYSMENU | WS_VISIBLE),
                              0, 0, 536, 382, owner, Proc);
    Fill(dialog, 0, 0, 536, 382, GREY);
    Fill(dialog, 20, 14, 480, 320, BLACK);
    lcd = 0;
    if (packets > 0) MakeLcd();
}

static intptr_t Proc(intptr_t hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    if (msg != WM_LBUTTONUP) return 0;
    if (hwnd == setupButton)
    {
        if (!IsWindow(popup))
        {
            popup = CreateStubWindow("#32770", (int)(WS_POPUP | WS_CAPTION | WS_VISIBLE), 0, 0, 240, 160, dialog, Proc);
            Fill(popup, 0, 0, 240, 160, GREY);
        }
        if (eventCallback) eventCallback(1);
    }
    else if (hwnd == switchButton)
    {
        if (switchCallback) switchCallback(page, 1 - page);
        page = 1 - page;
        DestroyWindow(dialog);
        MakeDialog();
    }
    else if ((hwnd == lcd || hwnd == dialog) && eventCallback)
        eventCallback(0);
    return 0;
}

void InitC10GUIEvent(void (*callback)(int e))
{
    fprintf(stderr, "C10GUI: InitC10GUIEvent(%p)\n", (void *)callback);
    eventCallback = callback;
}

void InitC10Switch(void (*callback)(int a, int b))
{
    fprintf(stderr, "C10GUI: InitC10Switch(%p)\n", (void *)callback);
    switchCallback = callback;
}

/* Mode 1 shows the dialog, owned by the window at offset 32 of the block; mode 2 lets go of the
 * callbacks. */
void ShowC10GUI(void *block, int mode)
{
    fprintf(stderr, "C10GUI: ShowC10GUI(%p, %d)\n", block, mode);
    if (mode == 1)
    {
        memcpy(&owner, (char *)block + 32, sizeof owner);
        if (!IsWindow(dialog)) MakeDialog();
    }
    else if (mode == 2)
    {
        eventCallback = NULL;
        switchCallback = NULL;
    }
}

intptr_t GetC10CWnd(void)
{
    fprintf(stderr, "C10GUI: GetC10CWnd() -> 0x%lX\n", (long)(IsWindow(dialog) ? dialog : 0));
    return IsWindow(dialog) ? dialog : 0;
}

void CloseC10GUI(void)
{
    fprintf(stderr, "C10GUI: CloseC10GUI()\n");
    DestroyWindow(dialog);   /* with the LCD and the popup */
    dialog = lcd = popup = 0;
}

static void Transfer(unsigned char *kept, const unsigned char *packet)
{
    memcpy(kept, packet, 63);
    packets++;
    if (IsWindow(dialog) && !IsWindow(lcd)) MakeLcd();
    else if (IsWindow(lcd)) PaintLcd();
}

void C10TransferElectrical(const unsigned char *packet)
{
    fprintf(stderr, "C10GUI: C10TransferElectrical(%02X %02X %02X ...)\n", packet[0], packet[1], packet[2]);
    Transfer(electrical, packet);
}

void C10TransferTemperature(const unsigned char *packet)
{
    fprintf(stderr, "C10GUI: C10TransferTemperature(%02X %02X %02X ...)\n", packet[0], packet[1], packet[2]);
    Transfer(temperature, packet);
}
