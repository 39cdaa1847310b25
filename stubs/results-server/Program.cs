// Замена сервера результатов (results-server.example) для TeleMedX.
// Пять вызовов клиента; запись ID хранится в store/ID/ папки запуска:
// photo1, photo2, ... (фото), record.txt (клиника, пациент, описание), result.txt (результат, пишется вручную).
var app = WebApplication.Create(args);
string store = Path.Combine(Directory.GetCurrentDirectory(), "store");

string Dir(string id) => Directory.CreateDirectory(Path.Combine(store, id)).FullName;
string[] Photos(string id) => Directory.GetFiles(Dir(id), "photo*");

// удаление фото записи (клиент шлёт перед фото)
app.MapGet("/delimg.php", (string id) =>
{
    foreach (string f in Photos(id))
        File.Delete(f);
    return "";
});

// очередное фото записи, тело - байты файла
app.MapPost("/addimg.php", async (string id, HttpRequest request) =>
{
    string file = Path.Combine(Dir(id), "photo" + (Photos(id).Length + 1));
    using (var stream = File.Create(file))
        await request.Body.CopyToAsync(stream);
    return "";
});

// новая запись и обновление записи: клиника, код пациента, описание
async Task<string> Save(string id, string cid, string pid, HttpRequest request)
{
    var form = await request.ReadFormAsync();
    File.WriteAllText(Path.Combine(Dir(id), "record.txt"), "cid=" + cid + "\npid=" + pid + "\n\n" + form["desc"]);
    return "Запись " + id + " сохранена, фото: " + Photos(id).Length;
}
app.MapPost("/add.php", (string id, string cid, string pid, HttpRequest request) => Save(id, cid, pid, request));
app.MapPost("/upd.php", (string id, string cid, string pid, string uid, HttpRequest request) => Save(uid, cid, pid, request));

// результат записи, пустой ответ - результата ещё нет
app.MapGet("/get.php", (string id) =>
{
    string file = Path.Combine(store, id, "result.txt");
    return File.Exists(file) ? File.ReadAllText(file) : "";
});

app.Run();
