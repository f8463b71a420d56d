#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
#endregion

#endregion Designer generated code

#pragma warning restore 1591, 0612, 3021, 8981

namespace BelreLio.Protocol.Remote {

  /// <summary>
  /// REQ-3.3.2 / BR-2.3.2: Android KeyCode subset the operator can inject
  /// via RemoteSender. Covers navigation, media, numerics, color keys.
  /// Extending the set is additive — unknown codes are ignored
  /// on the device side. Sent via the `remote_key` simple string command
  /// (`remote_key KEYCODE_DPAD_CENTER`).
  /// </summary>
  public enum RemoteKeyCode {
    /// <summary>
    /// Zero is the proto3 default, so a field of this type that was never set reads back as
    /// KeycodeUnknown. Google.Protobuf skips writing a default-valued field that has no presence
    /// tracking, so an explicit KeycodeUnknown and an absent value look the same on the wire.
    /// Proto3 requires the first enum value to be zero, so this entry has to stay first and keep 0.
    /// </summary>
    [pbr::OriginalName("KEYCODE_UNKNOWN")] KeycodeUnknown = 0,
    /// <summary>
    /// From here every number matches Android's KeyEvent value for the same name; KEYCODE_SOFT_LEFT
    /// is 1 there as well. Renumbering any member would break that match and also change what
    /// already-encoded messages decode to, because only the integer travels in binary form.
    /// </summary>
    [pbr::OriginalName("KEYCODE_SOFT_LEFT")] KeycodeSoftLeft = 1,
    [pbr::OriginalName("KEYCODE_SOFT_RIGHT")] KeycodeSoftRight = 2,
    [pbr::OriginalName("KEYCODE_HOME")] KeycodeHome = 3,
    [pbr::OriginalName("KEYCODE_BACK")] KeycodeBack = 4,
    [pbr::OriginalName("KEYCODE_CALL")] KeycodeCall = 5,
    [pbr::OriginalName("KEYCODE_ENDCALL")] KeycodeEndcall = 6,
    /// <summary>
    /// The digit keys 0 to 9 occupy 7 to 16, so digit d maps to 7 + d. For example, digit 5 is 7 +
    /// 5 = 12 (Keycode5). The C# name keeps the digit after the prefix because an identifier cannot
    /// begin with a digit.
    /// </summary>
    [pbr::OriginalName("KEYCODE_0")] Keycode0 = 7,
    [pbr::OriginalName("KEYCODE_1")] Keycode1 = 8,
    [pbr::OriginalName("KEYCODE_2")] Keycode2 = 9,
    [pbr::OriginalName("KEYCODE_3")] Keycode3 = 10,
    [pbr::OriginalName("KEYCODE_4")] Keycode4 = 11,
    [pbr::OriginalName("KEYCODE_5")] Keycode5 = 12,
    [pbr::OriginalName("KEYCODE_6")] Keycode6 = 13,
    [pbr::OriginalName("KEYCODE_7")] Keycode7 = 14,
    [pbr::OriginalName("KEYCODE_8")] Keycode8 = 15,
    [pbr::OriginalName("KEYCODE_9")] Keycode9 = 16,
    /// <summary>
    /// Star and pound follow the digit run at 17 and 18. Counting 7 + d past 9 therefore lands on
    /// these keys and not on further digits.
    /// </summary>
    [pbr::OriginalName("KEYCODE_STAR")] KeycodeStar = 17,
    [pbr::OriginalName("KEYCODE_POUND")] KeycodePound = 18,
    /// <summary>
    /// The direction keys run up, down, left and right at 19 to 22, with center at 23. They are
    /// separate from the diagonal directions at 268 to 271 and the system-navigation directions at
    /// 280 to 283.
    /// </summary>
    [pbr::OriginalName("KEYCODE_DPAD_UP")] KeycodeDpadUp = 19,
    [pbr::OriginalName("KEYCODE_DPAD_DOWN")] KeycodeDpadDown = 20,
    [pbr::OriginalName("KEYCODE_DPAD_LEFT")] KeycodeDpadLeft = 21,
    [pbr::OriginalName("KEYCODE_DPAD_RIGHT")] KeycodeDpadRight = 22,
    /// <summary>
    /// KEYCODE_DPAD_CENTER is the name the text command carries, and 23 is what a binary field
    /// carries. Calling ToString() on this member yields "KeycodeDpadCenter", so building the
    /// command text needs the OriginalName value and not the C# member name.
    /// </summary>
    [pbr::OriginalName("KEYCODE_DPAD_CENTER")] KeycodeDpadCenter = 23,
    [pbr::OriginalName("KEYCODE_VOLUME_UP")] KeycodeVolumeUp = 24,
    [pbr::OriginalName("KEYCODE_VOLUME_DOWN")] KeycodeVolumeDown = 25,
    [pbr::OriginalName("KEYCODE_POWER")] KeycodePower = 26,
    [pbr::OriginalName("KEYCODE_CAMERA")] KeycodeCamera = 27,
    [pbr::OriginalName("KEYCODE_CLEAR")] KeycodeClear = 28,
    /// <summary>
    /// Letters A to Z run from 29 to 54 in alphabet order, so a letter's value is 29 plus its
    /// zero-based position. For example, D is 29 + 3 = 32 and Z is 29 + 25 = 54.
    /// </summary>
    [pbr::OriginalName("KEYCODE_A")] KeycodeA = 29,
    [pbr::OriginalName("KEYCODE_B")] KeycodeB = 30,
    /// <summary>
    /// Modifier keys come in left/right pairs with the left one first: Alt at 57/58, Shift at
    /// 59/60, Ctrl at 113/114 and Meta at 117/118.
    /// </summary>
    [pbr::OriginalName("KEYCODE_C")] KeycodeC = 31,
    [pbr::OriginalName("KEYCODE_D")] KeycodeD = 32,
    [pbr::OriginalName("KEYCODE_E")] KeycodeE = 33,
    [pbr::OriginalName("KEYCODE_F")] KeycodeF = 34,
    [pbr::OriginalName("KEYCODE_G")] KeycodeG = 35,
    [pbr::OriginalName("KEYCODE_H")] KeycodeH = 36,
    [pbr::OriginalName("KEYCODE_I")] KeycodeI = 37,
    [pbr::OriginalName("KEYCODE_J")] KeycodeJ = 38,
    [pbr::OriginalName("KEYCODE_K")] KeycodeK = 39,
    [pbr::OriginalName("KEYCODE_L")] KeycodeL = 40,
    [pbr::OriginalName("KEYCODE_M")] KeycodeM = 41,
    [pbr::OriginalName("KEYCODE_N")] KeycodeN = 42,
    [pbr::OriginalName("KEYCODE_O")] KeycodeO = 43,
    [pbr::OriginalName("KEYCODE_P")] KeycodeP = 44,
    [pbr::OriginalName("KEYCODE_Q")] KeycodeQ = 45,
    [pbr::OriginalName("KEYCODE_R")] KeycodeR = 46,
    [pbr::OriginalName("KEYCODE_S")] KeycodeS = 47,
    [pbr::OriginalName("KEYCODE_T")] KeycodeT = 48,
    [pbr::OriginalName("KEYCODE_U")] KeycodeU = 49,
    [pbr::OriginalName("KEYCODE_V")] KeycodeV = 50,
    [pbr::OriginalName("KEYCODE_W")] KeycodeW = 51,
    [pbr::OriginalName("KEYCODE_X")] KeycodeX = 52,
    [pbr::OriginalName("KEYCODE_Y")] KeycodeY = 53,
    [pbr::OriginalName("KEYCODE_Z")] KeycodeZ = 54,
    [pbr::OriginalName("KEYCODE_COMMA")] KeycodeComma = 55,
    [pbr::OriginalName("KEYCODE_PERIOD")] KeycodePeriod = 56,
    [pbr::OriginalName("KEYCODE_ALT_LEFT")] KeycodeAltLeft = 57,
    [pbr::OriginalName("KEYCODE_ALT_RIGHT")] KeycodeAltRight = 58,
    [pbr::OriginalName("KEYCODE_SHIFT_LEFT")] KeycodeShiftLeft = 59,
    [pbr::OriginalName("KEYCODE_SHIFT_RIGHT")] KeycodeShiftRight = 60,
    [pbr::OriginalName("KEYCODE_TAB")] KeycodeTab = 61,
    [pbr::OriginalName("KEYCODE_SPACE")] KeycodeSpace = 62,
    [pbr::OriginalName("KEYCODE_SYM")] KeycodeSym = 63,
    [pbr::OriginalName("KEYCODE_EXPLORER")] KeycodeExplorer = 64,
    [pbr::OriginalName("KEYCODE_ENVELOPE")] KeycodeEnvelope = 65,
    /// <summary>
    /// Enter at 66 is a different member from KEYCODE_NUMPAD_ENTER at 160. Likewise, Del at 67
    /// differs from KEYCODE_FORWARD_DEL at 112.
    /// </summary>
    [pbr::OriginalName("KEYCODE_ENTER")] KeycodeEnter = 66,
    [pbr::OriginalName("KEYCODE_DEL")] KeycodeDel = 67,
    [pbr::OriginalName("KEYCODE_GRAVE")] KeycodeGrave = 68,
    [pbr::OriginalName("KEYCODE_MINUS")] KeycodeMinus = 69,
    [pbr::OriginalName("KEYCODE_EQUALS")] KeycodeEquals = 70,
    [pbr::OriginalName("KEYCODE_LEFT_BRACKET")] KeycodeLeftBracket = 71,
    [pbr::OriginalName("KEYCODE_RIGHT_BRACKET")] KeycodeRightBracket = 72,
    [pbr::OriginalName("KEYCODE_BACKSLASH")] KeycodeBackslash = 73,
    [pbr::OriginalName("KEYCODE_SEMICOLON")] KeycodeSemicolon = 74,
    [pbr::OriginalName("KEYCODE_APOSTROPHE")] KeycodeApostrophe = 75,
    [pbr::OriginalName("KEYCODE_SLASH")] KeycodeSlash = 76,
    [pbr::OriginalName("KEYCODE_AT")] KeycodeAt = 77,
    [pbr::OriginalName("KEYCODE_NUM")] KeycodeNum = 78,
    [pbr::OriginalName("KEYCODE_HEADSETHOOK")] KeycodeHeadsethook = 79,
    [pbr::OriginalName("KEYCODE_FOCUS")] KeycodeFocus = 80,
    [pbr::OriginalName("KEYCODE_PLUS")] KeycodePlus = 81,
    [pbr::OriginalName("KEYCODE_MENU")] KeycodeMenu = 82,
    [pbr::OriginalName("KEYCODE_NOTIFICATION")] KeycodeNotification = 83,
    [pbr::OriginalName("KEYCODE_SEARCH")] KeycodeSearch = 84,
    /// <summary>
    /// Play/pause at 85 is a single toggle key. Separate play and pause keys exist at 126 and 127,
    /// so choosing one of them does not select the toggle.
    /// </summary>
    [pbr::OriginalName("KEYCODE_MEDIA_PLAY_PAUSE")] KeycodeMediaPlayPause = 85,
    [pbr::OriginalName("KEYCODE_MEDIA_STOP")] KeycodeMediaStop = 86,
    [pbr::OriginalName("KEYCODE_MEDIA_NEXT")] KeycodeMediaNext = 87,
    [pbr::OriginalName("KEYCODE_MEDIA_PREVIOUS")] KeycodeMediaPrevious = 88,
    [pbr::OriginalName("KEYCODE_MEDIA_REWIND")] KeycodeMediaRewind = 89,
    [pbr::OriginalName("KEYCODE_MEDIA_FAST_FORWARD")] KeycodeMediaFastForward = 90,
    /// <summary>
    /// KEYCODE_MUTE at 91 and KEYCODE_VOLUME_MUTE at 164 are two distinct members with different
    /// numbers.
    /// </summary>
    [pbr::OriginalName("KEYCODE_MUTE")] KeycodeMute = 91,
    [pbr::OriginalName("KEYCODE_PAGE_UP")] KeycodePageUp = 92,
    [pbr::OriginalName("KEYCODE_PAGE_DOWN")] KeycodePageDown = 93,
    [pbr::OriginalName("KEYCODE_PICTSYMBOLS")] KeycodePictsymbols = 94,
    [pbr::OriginalName("KEYCODE_SWITCH_CHARSET")] KeycodeSwitchCharset = 95,
    /// <summary>
    /// The gamepad face buttons go A, B, C, X, Y, Z at 96 to 101. That makes X equal to 99,
    /// directly after C rather than 23 letters later. These buttons share nothing with the letter
    /// keys from KeycodeA (29) onward.
    /// </summary>
    [pbr::OriginalName("KEYCODE_BUTTON_A")] KeycodeButtonA = 96,
    [pbr::OriginalName("KEYCODE_BUTTON_B")] KeycodeButtonB = 97,
    [pbr::OriginalName("KEYCODE_BUTTON_C")] KeycodeButtonC = 98,
    [pbr::OriginalName("KEYCODE_BUTTON_X")] KeycodeButtonX = 99,
    [pbr::OriginalName("KEYCODE_BUTTON_Y")] KeycodeButtonY = 100,
    [pbr::OriginalName("KEYCODE_BUTTON_Z")] KeycodeButtonZ = 101,
    [pbr::OriginalName("KEYCODE_BUTTON_L1")] KeycodeButtonL1 = 102,
    [pbr::OriginalName("KEYCODE_BUTTON_R1")] KeycodeButtonR1 = 103,
    [pbr::OriginalName("KEYCODE_BUTTON_L2")] KeycodeButtonL2 = 104,
    [pbr::OriginalName("KEYCODE_BUTTON_R2")] KeycodeButtonR2 = 105,
    [pbr::OriginalName("KEYCODE_BUTTON_THUMBL")] KeycodeButtonThumbl = 106,
    [pbr::OriginalName("KEYCODE_BUTTON_THUMBR")] KeycodeButtonThumbr = 107,
    [pbr::OriginalName("KEYCODE_BUTTON_START")] KeycodeButtonStart = 108,
    [pbr::OriginalName("KEYCODE_BUTTON_SELECT")] KeycodeButtonSelect = 109,
    [pbr::OriginalName("KEYCODE_BUTTON_MODE")] KeycodeButtonMode = 110,
    [pbr::OriginalName("KEYCODE_ESCAPE")] KeycodeEscape = 111,
    [pbr::OriginalName("KEYCODE_FORWARD_DEL")] KeycodeForwardDel = 112,
    [pbr::OriginalName("KEYCODE_CTRL_LEFT")] KeycodeCtrlLeft = 113,
    [pbr::OriginalName("KEYCODE_CTRL_RIGHT")] KeycodeCtrlRight = 114,
    [pbr::OriginalName("KEYCODE_CAPS_LOCK")] KeycodeCapsLock = 115,
    [pbr::OriginalName("KEYCODE_SCROLL_LOCK")] KeycodeScrollLock = 116,
    [pbr::OriginalName("KEYCODE_META_LEFT")] KeycodeMetaLeft = 117,
    [pbr::OriginalName("KEYCODE_META_RIGHT")] KeycodeMetaRight = 118,
    [pbr::OriginalName("KEYCODE_FUNCTION")] KeycodeFunction = 119,
    [pbr::OriginalName("KEYCODE_SYSRQ")] KeycodeSysrq = 120,
    [pbr::OriginalName("KEYCODE_BREAK")] KeycodeBreak = 121,
    [pbr::OriginalName("KEYCODE_MOVE_HOME")] KeycodeMoveHome = 122,
    [pbr::OriginalName("KEYCODE_MOVE_END")] KeycodeMoveEnd = 123,
    [pbr::OriginalName("KEYCODE_INSERT")] KeycodeInsert = 124,
    [pbr::OriginalName("KEYCODE_FORWARD")] KeycodeForward = 125,
    [pbr::OriginalName("KEYCODE_MEDIA_PLAY")] KeycodeMediaPlay = 126,
    [pbr::OriginalName("KEYCODE_MEDIA_PAUSE")] KeycodeMediaPause = 127,
    [pbr::OriginalName("KEYCODE_MEDIA_CLOSE")] KeycodeMediaClose = 128,
    [pbr::OriginalName("KEYCODE_MEDIA_EJECT")] KeycodeMediaEject = 129,
    [pbr::OriginalName("KEYCODE_MEDIA_RECORD")] KeycodeMediaRecord = 130,
    /// <summary>
    /// Function keys F1 to F12 run from 131 to 142, so Fn maps to 130 + n. For example, F10 is 130
    /// + 10 = 140.
    /// </summary>
    [pbr::OriginalName("KEYCODE_F1")] KeycodeF1 = 131,
    [pbr::OriginalName("KEYCODE_F2")] KeycodeF2 = 132,
    [pbr::OriginalName("KEYCODE_F3")] KeycodeF3 = 133,
    [pbr::OriginalName("KEYCODE_F4")] KeycodeF4 = 134,
    [pbr::OriginalName("KEYCODE_F5")] KeycodeF5 = 135,
    [pbr::OriginalName("KEYCODE_F6")] KeycodeF6 = 136,
    [pbr::OriginalName("KEYCODE_F7")] KeycodeF7 = 137,
    [pbr::OriginalName("KEYCODE_F8")] KeycodeF8 = 138,
    [pbr::OriginalName("KEYCODE_F9")] KeycodeF9 = 139,
    [pbr::OriginalName("KEYCODE_F10")] KeycodeF10 = 140,
    [pbr::OriginalName("KEYCODE_F11")] KeycodeF11 = 141,
    [pbr::OriginalName("KEYCODE_F12")] KeycodeF12 = 142,
    [pbr::OriginalName("KEYCODE_NUM_LOCK")] KeycodeNumLock = 143,
    /// <summary>
    /// Numpad digits run from 144 to 153, so numpad digit d maps to 144 + d. Numpad 7 is therefore
    /// 151, while top-row 7 is 14.
    /// </summary>
    [pbr::OriginalName("KEYCODE_NUMPAD_0")] KeycodeNumpad0 = 144,
    [pbr::OriginalName("KEYCODE_NUMPAD_1")] KeycodeNumpad1 = 145,
    [pbr::OriginalName("KEYCODE_NUMPAD_2")] KeycodeNumpad2 = 146,
    [pbr::OriginalName("KEYCODE_NUMPAD_3")] KeycodeNumpad3 = 147,
    [pbr::OriginalName("KEYCODE_NUMPAD_4")] KeycodeNumpad4 = 148,
    [pbr::OriginalName("KEYCODE_NUMPAD_5")] KeycodeNumpad5 = 149,
    [pbr::OriginalName("KEYCODE_NUMPAD_6")] KeycodeNumpad6 = 150,
    [pbr::OriginalName("KEYCODE_NUMPAD_7")] KeycodeNumpad7 = 151,
    [pbr::OriginalName("KEYCODE_NUMPAD_8")] KeycodeNumpad8 = 152,
    [pbr::OriginalName("KEYCODE_NUMPAD_9")] KeycodeNumpad9 = 153,
    /// <summary>
    /// The numpad operator keys follow the numpad digits at 154 to 163, in this order: divide,
    /// multiply, subtract, add, dot, comma, enter, equals and the two parentheses.
    /// </summary>
    [pbr::OriginalName("KEYCODE_NUMPAD_DIVIDE")] KeycodeNumpadDivide = 154,
    [pbr::OriginalName("KEYCODE_NUMPAD_MULTIPLY")] KeycodeNumpadMultiply = 155,
    [pbr::OriginalName("KEYCODE_NUMPAD_SUBTRACT")] KeycodeNumpadSubtract = 156,
    [pbr::OriginalName("KEYCODE_NUMPAD_ADD")] KeycodeNumpadAdd = 157,
    [pbr::OriginalName("KEYCODE_NUMPAD_DOT")] KeycodeNumpadDot = 158,
    [pbr::OriginalName("KEYCODE_NUMPAD_COMMA")] KeycodeNumpadComma = 159,
    [pbr::OriginalName("KEYCODE_NUMPAD_ENTER")] KeycodeNumpadEnter = 160,
    [pbr::OriginalName("KEYCODE_NUMPAD_EQUALS")] KeycodeNumpadEquals = 161,
    [pbr::OriginalName("KEYCODE_NUMPAD_LEFT_PAREN")] KeycodeNumpadLeftParen = 162,
    [pbr::OriginalName("KEYCODE_NUMPAD_RIGHT_PAREN")] KeycodeNumpadRightParen = 163,
    [pbr::OriginalName("KEYCODE_VOLUME_MUTE")] KeycodeVolumeMute = 164,
    [pbr::OriginalName("KEYCODE_INFO")] KeycodeInfo = 165,
    /// <summary>
    /// Channel up and down sit at 166 and 167. Unlike volume up and down (24 and 25), they are
    /// nowhere near the media keys.
    /// </summary>
    [pbr::OriginalName("KEYCODE_CHANNEL_UP")] KeycodeChannelUp = 166,
    [pbr::OriginalName("KEYCODE_CHANNEL_DOWN")] KeycodeChannelDown = 167,
    [pbr::OriginalName("KEYCODE_ZOOM_IN")] KeycodeZoomIn = 168,
    [pbr::OriginalName("KEYCODE_ZOOM_OUT")] KeycodeZoomOut = 169,
    [pbr::OriginalName("KEYCODE_TV")] KeycodeTv = 170,
    [pbr::OriginalName("KEYCODE_WINDOW")] KeycodeWindow = 171,
    [pbr::OriginalName("KEYCODE_GUIDE")] KeycodeGuide = 172,
    [pbr::OriginalName("KEYCODE_DVR")] KeycodeDvr = 173,
    [pbr::OriginalName("KEYCODE_BOOKMARK")] KeycodeBookmark = 174,
    [pbr::OriginalName("KEYCODE_CAPTIONS")] KeycodeCaptions = 175,
    [pbr::OriginalName("KEYCODE_SETTINGS")] KeycodeSettings = 176,
    [pbr::OriginalName("KEYCODE_TV_POWER")] KeycodeTvPower = 177,
    [pbr::OriginalName("KEYCODE_TV_INPUT")] KeycodeTvInput = 178,
    [pbr::OriginalName("KEYCODE_STB_POWER")] KeycodeStbPower = 179,
    [pbr::OriginalName("KEYCODE_STB_INPUT")] KeycodeStbInput = 180,
    [pbr::OriginalName("KEYCODE_AVR_POWER")] KeycodeAvrPower = 181,
    [pbr::OriginalName("KEYCODE_AVR_INPUT")] KeycodeAvrInput = 182,
    /// <summary>
    /// The four color keys run red, green, yellow, blue at 183 to 186, so blue is 183 + 3 = 186.
    /// </summary>
    [pbr::OriginalName("KEYCODE_PROG_RED")] KeycodeProgRed = 183,
    [pbr::OriginalName("KEYCODE_PROG_GREEN")] KeycodeProgGreen = 184,
    [pbr::OriginalName("KEYCODE_PROG_YELLOW")] KeycodeProgYellow = 185,
    [pbr::OriginalName("KEYCODE_PROG_BLUE")] KeycodeProgBlue = 186,
    [pbr::OriginalName("KEYCODE_APP_SWITCH")] KeycodeAppSwitch = 187,
    /// <summary>
    /// The generic buttons 1 to 16 run from 188 to 203, so button n maps to 187 + n. For example,
    /// button 16 is 187 + 16 = 203.
    /// </summary>
    [pbr::OriginalName("KEYCODE_BUTTON_1")] KeycodeButton1 = 188,
    [pbr::OriginalName("KEYCODE_BUTTON_2")] KeycodeButton2 = 189,
    [pbr::OriginalName("KEYCODE_BUTTON_3")] KeycodeButton3 = 190,
    [pbr::OriginalName("KEYCODE_BUTTON_4")] KeycodeButton4 = 191,
    [pbr::OriginalName("KEYCODE_BUTTON_5")] KeycodeButton5 = 192,
    [pbr::OriginalName("KEYCODE_BUTTON_6")] KeycodeButton6 = 193,
    [pbr::OriginalName("KEYCODE_BUTTON_7")] KeycodeButton7 = 194,
    [pbr::OriginalName("KEYCODE_BUTTON_8")] KeycodeButton8 = 195,
    [pbr::OriginalName("KEYCODE_BUTTON_9")] KeycodeButton9 = 196,
    [pbr::OriginalName("KEYCODE_BUTTON_10")] KeycodeButton10 = 197,
    [pbr::OriginalName("KEYCODE_BUTTON_11")] KeycodeButton11 = 198,
    [pbr::OriginalName("KEYCODE_BUTTON_12")] KeycodeButton12 = 199,
    [pbr::OriginalName("KEYCODE_BUTTON_13")] KeycodeButton13 = 200,
    [pbr::OriginalName("KEYCODE_BUTTON_14")] KeycodeButton14 = 201,
    [pbr::OriginalName("KEYCODE_BUTTON_15")] KeycodeButton15 = 202,
    [pbr::OriginalName("KEYCODE_BUTTON_16")] KeycodeButton16 = 203,
    [pbr::OriginalName("KEYCODE_LANGUAGE_SWITCH")] KeycodeLanguageSwitch = 204,
    [pbr::OriginalName("KEYCODE_MANNER_MODE")] KeycodeMannerMode = 205,
    /// <summary>
    /// The text name KEYCODE_3D_MODE becomes the C# member Keycode3DMode. Code that looks a member
    /// up by its C# name has to use this spelling, while the command text uses the attribute's
    /// name.
    /// </summary>
    [pbr::OriginalName("KEYCODE_3D_MODE")] Keycode3DMode = 206,
    [pbr::OriginalName("KEYCODE_CONTACTS")] KeycodeContacts = 207,
    [pbr::OriginalName("KEYCODE_CALENDAR")] KeycodeCalendar = 208,
    [pbr::OriginalName("KEYCODE_MUSIC")] KeycodeMusic = 209,
    [pbr::OriginalName("KEYCODE_CALCULATOR")] KeycodeCalculator = 210,
    [pbr::OriginalName("KEYCODE_ZENKAKU_HANKAKU")] KeycodeZenkakuHankaku = 211,
    [pbr::OriginalName("KEYCODE_EISU")] KeycodeEisu = 212,
    [pbr::OriginalName("KEYCODE_MUHENKAN")] KeycodeMuhenkan = 213,
    [pbr::OriginalName("KEYCODE_HENKAN")] KeycodeHenkan = 214,
    [pbr::OriginalName("KEYCODE_KATAKANA_HIRAGANA")] KeycodeKatakanaHiragana = 215,
    [pbr::OriginalName("KEYCODE_YEN")] KeycodeYen = 216,
    [pbr::OriginalName("KEYCODE_RO")] KeycodeRo = 217,
    [pbr::OriginalName("KEYCODE_KANA")] KeycodeKana = 218,
    [pbr::OriginalName("KEYCODE_ASSIST")] KeycodeAssist = 219,
    [pbr::OriginalName("KEYCODE_BRIGHTNESS_DOWN")] KeycodeBrightnessDown = 220,
    [pbr::OriginalName("KEYCODE_BRIGHTNESS_UP")] KeycodeBrightnessUp = 221,
    [pbr::OriginalName("KEYCODE_MEDIA_AUDIO_TRACK")] KeycodeMediaAudioTrack = 222,
    [pbr::OriginalName("KEYCODE_SLEEP")] KeycodeSleep = 223,
    [pbr::OriginalName("KEYCODE_WAKEUP")] KeycodeWakeup = 224,
    [pbr::OriginalName("KEYCODE_PAIRING")] KeycodePairing = 225,
    [pbr::OriginalName("KEYCODE_MEDIA_TOP_MENU")] KeycodeMediaTopMenu = 226,
    /// <summary>
    /// Despite their names, these two members are not part of the digit run. Under the 7 + d rule,
    /// 11 would give 18, which is already KeycodePound; these keys sit at 227 and 228 instead.
    /// </summary>
    [pbr::OriginalName("KEYCODE_11")] Keycode11 = 227,
    [pbr::OriginalName("KEYCODE_12")] Keycode12 = 228,
    [pbr::OriginalName("KEYCODE_LAST_CHANNEL")] KeycodeLastChannel = 229,
    [pbr::OriginalName("KEYCODE_TV_DATA_SERVICE")] KeycodeTvDataService = 230,
    [pbr::OriginalName("KEYCODE_VOICE_ASSIST")] KeycodeVoiceAssist = 231,
    [pbr::OriginalName("KEYCODE_TV_RADIO_SERVICE")] KeycodeTvRadioService = 232,
    [pbr::OriginalName("KEYCODE_TV_TELETEXT")] KeycodeTvTeletext = 233,
    [pbr::OriginalName("KEYCODE_TV_NUMBER_ENTRY")] KeycodeTvNumberEntry = 234,
    [pbr::OriginalName("KEYCODE_TV_TERRESTRIAL_ANALOG")] KeycodeTvTerrestrialAnalog = 235,
    [pbr::OriginalName("KEYCODE_TV_TERRESTRIAL_DIGITAL")] KeycodeTvTerrestrialDigital = 236,
    [pbr::OriginalName("KEYCODE_TV_SATELLITE")] KeycodeTvSatellite = 237,
    [pbr::OriginalName("KEYCODE_TV_SATELLITE_BS")] KeycodeTvSatelliteBs = 238,
    [pbr::OriginalName("KEYCODE_TV_SATELLITE_CS")] KeycodeTvSatelliteCs = 239,
    [pbr::OriginalName("KEYCODE_TV_SATELLITE_SERVICE")] KeycodeTvSatelliteService = 240,
    [pbr::OriginalName("KEYCODE_TV_NETWORK")] KeycodeTvNetwork = 241,
    [pbr::OriginalName("KEYCODE_TV_ANTENNA_CABLE")] KeycodeTvAntennaCable = 242,
    /// <summary>
    /// The HDMI inputs 1 to 4 run from 243 to 246, so input n maps to 242 + n. These keys are
    /// distinct from the general TV input key at 178.
    /// </summary>
    [pbr::OriginalName("KEYCODE_TV_INPUT_HDMI_1")] KeycodeTvInputHdmi1 = 243,
    [pbr::OriginalName("KEYCODE_TV_INPUT_HDMI_2")] KeycodeTvInputHdmi2 = 244,
    [pbr::OriginalName("KEYCODE_TV_INPUT_HDMI_3")] KeycodeTvInputHdmi3 = 245,
    [pbr::OriginalName("KEYCODE_TV_INPUT_HDMI_4")] KeycodeTvInputHdmi4 = 246,
    [pbr::OriginalName("KEYCODE_TV_INPUT_COMPOSITE_1")] KeycodeTvInputComposite1 = 247,
    [pbr::OriginalName("KEYCODE_TV_INPUT_COMPOSITE_2")] KeycodeTvInputComposite2 = 248,
    [pbr::OriginalName("KEYCODE_TV_INPUT_COMPONENT_1")] KeycodeTvInputComponent1 = 249,
    [pbr::OriginalName("KEYCODE_TV_INPUT_COMPONENT_2")] KeycodeTvInputComponent2 = 250,
    [pbr::OriginalName("KEYCODE_TV_INPUT_VGA_1")] KeycodeTvInputVga1 = 251,
    [pbr::OriginalName("KEYCODE_TV_AUDIO_DESCRIPTION")] KeycodeTvAudioDescription = 252,
    [pbr::OriginalName("KEYCODE_TV_AUDIO_DESCRIPTION_MIX_UP")] KeycodeTvAudioDescriptionMixUp = 253,
    [pbr::OriginalName("KEYCODE_TV_AUDIO_DESCRIPTION_MIX_DOWN")] KeycodeTvAudioDescriptionMixDown = 254,
    [pbr::OriginalName("KEYCODE_TV_ZOOM_MODE")] KeycodeTvZoomMode = 255,
    [pbr::OriginalName("KEYCODE_TV_CONTENTS_MENU")] KeycodeTvContentsMenu = 256,
    [pbr::OriginalName("KEYCODE_TV_MEDIA_CONTEXT_MENU")] KeycodeTvMediaContextMenu = 257,
    [pbr::OriginalName("KEYCODE_TV_TIMER_PROGRAMMING")] KeycodeTvTimerProgramming = 258,
    [pbr::OriginalName("KEYCODE_HELP")] KeycodeHelp = 259,
    [pbr::OriginalName("KEYCODE_NAVIGATE_PREVIOUS")] KeycodeNavigatePrevious = 260,
    [pbr::OriginalName("KEYCODE_NAVIGATE_NEXT")] KeycodeNavigateNext = 261,
    [pbr::OriginalName("KEYCODE_NAVIGATE_IN")] KeycodeNavigateIn = 262,
    [pbr::OriginalName("KEYCODE_NAVIGATE_OUT")] KeycodeNavigateOut = 263,
    [pbr::OriginalName("KEYCODE_STEM_PRIMARY")] KeycodeStemPrimary = 264,
    [pbr::OriginalName("KEYCODE_STEM_1")] KeycodeStem1 = 265,
    [pbr::OriginalName("KEYCODE_STEM_2")] KeycodeStem2 = 266,
    [pbr::OriginalName("KEYCODE_STEM_3")] KeycodeStem3 = 267,
    /// <summary>
    /// The diagonals are ordered up-left, down-left, up-right, down-right at 268 to 271, which is
    /// not a clockwise order. Down-right is therefore 271, not 269.
    /// </summary>
    [pbr::OriginalName("KEYCODE_DPAD_UP_LEFT")] KeycodeDpadUpLeft = 268,
    [pbr::OriginalName("KEYCODE_DPAD_DOWN_LEFT")] KeycodeDpadDownLeft = 269,
    [pbr::OriginalName("KEYCODE_DPAD_UP_RIGHT")] KeycodeDpadUpRight = 270,
    [pbr::OriginalName("KEYCODE_DPAD_DOWN_RIGHT")] KeycodeDpadDownRight = 271,
    /// <summary>
    /// Skip forward and backward sit at 272 and 273, and step forward and backward at 274 and 275.
    /// Each pair lists forward first, and all four are separate from rewind (89) and fast-forward
    /// (90).
    /// </summary>
    [pbr::OriginalName("KEYCODE_MEDIA_SKIP_FORWARD")] KeycodeMediaSkipForward = 272,
    [pbr::OriginalName("KEYCODE_MEDIA_SKIP_BACKWARD")] KeycodeMediaSkipBackward = 273,
    [pbr::OriginalName("KEYCODE_MEDIA_STEP_FORWARD")] KeycodeMediaStepForward = 274,
    [pbr::OriginalName("KEYCODE_MEDIA_STEP_BACKWARD")] KeycodeMediaStepBackward = 275,
    [pbr::OriginalName("KEYCODE_SOFT_SLEEP")] KeycodeSoftSleep = 276,
    [pbr::OriginalName("KEYCODE_CUT")] KeycodeCut = 277,
    [pbr::OriginalName("KEYCODE_COPY")] KeycodeCopy = 278,
    [pbr::OriginalName("KEYCODE_PASTE")] KeycodePaste = 279,
    /// <summary>
    /// The system-navigation directions run up, down, left and right at 280 to 283. This is the
    /// same order as the directional pad's 19 to 22, offset by 261.
    /// </summary>
    [pbr::OriginalName("KEYCODE_SYSTEM_NAVIGATION_UP")] KeycodeSystemNavigationUp = 280,
    [pbr::OriginalName("KEYCODE_SYSTEM_NAVIGATION_DOWN")] KeycodeSystemNavigationDown = 281,
    [pbr::OriginalName("KEYCODE_SYSTEM_NAVIGATION_LEFT")] KeycodeSystemNavigationLeft = 282,
    [pbr::OriginalName("KEYCODE_SYSTEM_NAVIGATION_RIGHT")] KeycodeSystemNavigationRight = 283,
    [pbr::OriginalName("KEYCODE_ALL_APPS")] KeycodeAllApps = 284,
    [pbr::OriginalName("KEYCODE_REFRESH")] KeycodeRefresh = 285,
    [pbr::OriginalName("KEYCODE_THUMBS_UP")] KeycodeThumbsUp = 286,
    [pbr::OriginalName("KEYCODE_THUMBS_DOWN")] KeycodeThumbsDown = 287,
    [pbr::OriginalName("KEYCODE_PROFILE_SWITCH")] KeycodeProfileSwitch = 288,
    /// <summary>
    /// The video app keys 1 to 8 run from 289 to 296, so app n maps to 288 + n. For example, app 8
    /// is 288 + 8 = 296.
    /// </summary>
    [pbr::OriginalName("KEYCODE_VIDEO_APP_1")] KeycodeVideoApp1 = 289,
    [pbr::OriginalName("KEYCODE_VIDEO_APP_2")] KeycodeVideoApp2 = 290,
    [pbr::OriginalName("KEYCODE_VIDEO_APP_3")] KeycodeVideoApp3 = 291,
    [pbr::OriginalName("KEYCODE_VIDEO_APP_4")] KeycodeVideoApp4 = 292,
    [pbr::OriginalName("KEYCODE_VIDEO_APP_5")] KeycodeVideoApp5 = 293,
    [pbr::OriginalName("KEYCODE_VIDEO_APP_6")] KeycodeVideoApp6 = 294,
    [pbr::OriginalName("KEYCODE_VIDEO_APP_7")] KeycodeVideoApp7 = 295,
    [pbr::OriginalName("KEYCODE_VIDEO_APP_8")] KeycodeVideoApp8 = 296,
    /// <summary>
    /// The featured app keys 1 to 4 run from 297 to 300, so featured app n maps to 296 + n.
    /// </summary>
    [pbr::OriginalName("KEYCODE_FEATURED_APP_1")] KeycodeFeaturedApp1 = 297,
    [pbr::OriginalName("KEYCODE_FEATURED_APP_2")] KeycodeFeaturedApp2 = 298,
    [pbr::OriginalName("KEYCODE_FEATURED_APP_3")] KeycodeFeaturedApp3 = 299,
    [pbr::OriginalName("KEYCODE_FEATURED_APP_4")] KeycodeFeaturedApp4 = 300,
    [pbr::OriginalName("KEYCODE_DEMO_APP_1")] KeycodeDemoApp1 = 301,
    [pbr::OriginalName("KEYCODE_DEMO_APP_2")] KeycodeDemoApp2 = 302,
    [pbr::OriginalName("KEYCODE_DEMO_APP_3")] KeycodeDemoApp3 = 303,
    /// <summary>
    /// This is the highest value, so a number above 304 matches no member. C# protobuf enums are
    /// open: such a value read into a field of this type is kept as a plain integer cast to
    /// RemoteKeyCode, and Enum.IsDefined returns false for it. Appending 305 next keeps the gapless
    /// run that the offsets above rely on.
    /// </summary>
    [pbr::OriginalName("KEYCODE_DEMO_APP_4")] KeycodeDemoApp4 = 304,
  }

}
