/*
 * COMList.dll の代替 (スタブ)
 * MainWindow が DllImport で呼ぶ GetCOMListFromVID_PID だけを持つ。
 * Windows の SetupAPI で Ports クラスの接続中デバイスを列挙し、インスタンスIDに
 * VID_xxxx&PID_xxxx を含むものの PortName (COMn) から COM ポート番号を集める。
 * 戻り値は 0 で終わる 256 個の int の配列 (見つからなければ 0 だけ)。
 */
#include <windows.h>
#include <initguid.h>
#include <devguid.h>
#include <setupapi.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int comlist[256];

__declspec(dllexport) int *__cdecl GetCOMListFromVID_PID(int VID, int PID)
{
    char id[32], inst[256];
    int n = 0;
    DWORD i;
    SP_DEVINFO_DATA dev;
    HDEVINFO set = SetupDiGetClassDevsA(&GUID_DEVCLASS_PORTS, NULL, NULL, DIGCF_PRESENT);

    sprintf(id, "VID_%04X&PID_%04X", VID, PID);
    dev.cbSize = sizeof(dev);
    for (i = 0; set != INVALID_HANDLE_VALUE && n < 255 && SetupDiEnumDeviceInfo(set, i, &dev); i++)
    {
        char name[16] = "";
        DWORD size = sizeof(name) - 1, type;
        HKEY key;

        // VID,PID 両方一致するデバイスのみ
        if (!SetupDiGetDeviceInstanceIdA(set, &dev, inst, sizeof(inst), NULL) || !strstr(inst, id)) continue;
        key = SetupDiOpenDevRegKey(set, &dev, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_READ);
        if (key == INVALID_HANDLE_VALUE) continue;
        // PortName "COM7" → 7
        if (RegQueryValueExA(key, "PortName", NULL, &type, (BYTE *)name, &size) == ERROR_SUCCESS
            && type == REG_SZ && _strnicmp(name, "COM", 3) == 0 && atoi(name + 3) > 0)
        {
            comlist[n++] = atoi(name + 3);
        }
        RegCloseKey(key);
    }
    comlist[n] = 0;
    if (set != INVALID_HANDLE_VALUE) SetupDiDestroyDeviceInfoList(set);
    return comlist;
}
