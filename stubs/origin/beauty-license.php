<!doctype html>
<html lang="tr"><meta charset="utf-8"><title>Lisans</title>
<h1>Lisans</h1>
<p>Lisans doğrulanmadı.</p>
<p>Geliştirme sunucusu: gerçek lisans sayfasının yerine geçen bu sayfa lisansı hiçbir zaman onaylamaz.</p>
</html>
