// using 宣言のみで参照される名前空間 (中身なし)
namespace mapUpdate.CustomException
{
}

namespace Device.Addmount
{
}
