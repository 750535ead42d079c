-- Points the worker at the stand-in shop (stubs/ShopSite serving stubs/shop on ports 5180 and
-- 5181) and its images at a local folder. Registration keeps these stored values over the
-- program's defaults. Loaded by stubs/run-local.sh.
INSERT INTO velrero.worker_info (name, parameters)
VALUES ('Velrero.Worker.WebSync', '[
  {"Parametr": "SITEMAP_URL", "Value": "http://127.0.0.1:5180/sitemap.xml"},
  {"Parametr": "TRENDING_URL", "Value": "http://127.0.0.1:5180/trending"},
  {"Parametr": "NIEUW_URL", "Value": "http://127.0.0.1:5180/nieuw"},
  {"Parametr": "ACTIES_URL", "Value": "http://127.0.0.1:5180/acties"},
  {"Parametr": "TARGET_IMAGES_PATH", "Value": "/tmp/velrero-websync/images"},
  {"Parametr": "RETRY_DELAY_SECONDS", "Value": "1"}
]'::jsonb)
ON CONFLICT (name) DO UPDATE SET parameters = EXCLUDED.parameters;
