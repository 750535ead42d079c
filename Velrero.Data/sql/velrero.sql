-- Schema of the Velrero data library: the tables and columns that its records read and write.
-- It can be loaded again over an existing database.

CREATE SCHEMA IF NOT EXISTS velrero;

-- web_info_updated_at holds local time without a zone: the cycle compares it with DateTime.Now,
-- and now() is written in the session's time zone, the same machine's.
CREATE TABLE IF NOT EXISTS velrero.products
(
    artnr                  text    NOT NULL UNIQUE,
    url                    text,
    title                  text,
    keywords               text,
    notification           text,
    promo_text             text,
    stock_message          text,
    category               text,
    root_category          text,
    last_category          text,
    description            text,
    material               text,
    color                  text,
    series                 text,
    minimum_order_quantity integer,
    online_only            boolean,
    can_order              boolean,
    is_trending            boolean,
    is_nieuw               boolean,
    is_acties              boolean,
    bk                     boolean,
    dpd                    boolean,
    web_info_updated_at    timestamp
);

CREATE TABLE IF NOT EXISTS velrero.product_web_images
(
    artnr              text    NOT NULL,
    image_no           integer NOT NULL,
    image_url_template text    NOT NULL,
    PRIMARY KEY (artnr, image_no)
);

CREATE TABLE IF NOT EXISTS velrero.dictionary_values
(
    table_name  text NOT NULL,
    column_name text NOT NULL,
    value       text NOT NULL
);

CREATE TABLE IF NOT EXISTS velrero.worker_info
(
    name          text NOT NULL UNIQUE,
    title         text,
    description   text,
    app_version   text,
    exe_path      text,
    work_type     text,
    status        text,
    activity      text,
    progress      text,
    progress_info text,
    parameters    jsonb
);
