/* Stand-in for xinput1_4.dll: XInputGetState. No pad is connected unless the stand-in game set one
   through standin_xinput_set_pad; a set pad reports its controls, and its packet number grows on
   every change. */
#include <stdint.h>
#include <string.h>

typedef struct {
    uint16_t wButtons;
    uint8_t bLeftTrigger, bRightTrigger;
    int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY;
} XINPUT_GAMEPAD;

typedef struct { uint32_t dwPacketNumber; XINPUT_GAMEPAD Gamepad; } XINPUT_STATE;

#define ERROR_DEVICE_NOT_CONNECTED 1167

static XINPUT_STATE pads[4];
static int connected[4];

void standin_xinput_set_pad(uint32_t index, uint16_t buttons, uint8_t leftTrigger, uint8_t rightTrigger,
    int16_t lx, int16_t ly, int16_t rx, int16_t ry)
{
    if (index > 3) return;
    XINPUT_GAMEPAD g = { buttons, leftTrigger, rightTrigger, lx, ly, rx, ry };
    if (!connected[index] || memcmp(&g, &pads[index].Gamepad, sizeof g) != 0) pads[index].dwPacketNumber++;
    pads[index].Gamepad = g;
    connected[index] = 1;
}

uint32_t XInputGetState(uint32_t index, XINPUT_STATE *state)
{
    if (index > 3 || !connected[index]) return ERROR_DEVICE_NOT_CONNECTED;
    *state = pads[index];
    return 0;
}
