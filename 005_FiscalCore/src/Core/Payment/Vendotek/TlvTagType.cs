/*
 * Tag numbers for TLV fields used in payment-terminal messages, stored as uint. Each value is set
 * explicitly, from 1 to 27 with no 2, so adding members does not shift existing codes.
 */
namespace FiscalCore.Core.Payment.Vendotek {
  public enum TlvTagType : uint {
    MESSAGE_NAME = 1,
    OPERATION_NUMBER = 3,
    AMOUNT = 4,
    KEEPALIVE_INTERVAL = 5,
    OPERATION_TIMEOUT = 6,
    EVENT_NAME = 7,
    EVENT_NUMBER = 8,
    PRODUCT_ID = 9,
    QR_CODE = 10,
    TCP_IP_DESTINATION = 11,
    OUTGOING_BYTE_COUNTER = 12,
    SIMPLE_DATA_BLOCK = 13,
    CONFIRM_DATA_BLOCK = 14,
    PRODUCT_NAME = 15,
    POS_MANAGEMENT_DATA = 16,
    LOCAL_TIME = 17,
    SYSTEM_INFO = 18,
    BANKING_RECEIPT = 19,
    DISPLAY_TIME = 20,
    IMAGE_NAME = 21,
    IMAGE_FLAGS = 22,
    DISPLAY_TEXT = 23,
    COORDINATES_AND_COLOR = 24,
    HOST_ID = 25,
    LOYALTY_CODE = 26,
    MFR_CARD_UID = 27
  }
}
